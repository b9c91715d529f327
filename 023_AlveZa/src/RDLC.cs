/*
 * Converts an RDLC report definition into band-and-control XML fragments wrapped in RDLSection
 * objects. The constructor copies the Report XML into the nested item classes by reflection, where
 * each element name selects a field of the same name; it then inlines ReportItems! references and
 * records Code.SetData field lists. GetSections produces the page header band, the body sections
 * and the page footer band, splitting each tablix into runs of rows and placing loose text boxes
 * around tablixes by position. Expressions are rewritten by a small tokenizer into script text
 * using ==, &&, || and NavHelperFunction calls, and conversion also records the columns used,
 * which decide each section's data item and type. Lengths are kept in tenths of a millimetre (254
 * per inch), and SectionNo and Styles are shared so names stay unique within one instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;

namespace AlveZa
{
    /// <summary>
    /// One instance serves one report: the columns, named controls and SetData lists built by the
    /// constructor are read by every later conversion call on it.
    /// </summary>
    class RDLC
    {
        /// <summary>
        /// Immutable token; Line and Column give where the token started, except for EOF, which
        /// carries the position reached at the end of input.
        /// </summary>
        class Token
        {
            int line;
            int column;
            string value;
            TokenKind kind;

            public Token(TokenKind kind, string value, int line, int column)
            {
                this.kind = kind;
                this.value = value;
                this.line = line;
                this.column = column;
            }
            public int Column
            {
                get { return column; }
            }
            public TokenKind Kind
            {
                get { return kind; }
            }
            public int Line
            {
                get { return line; }
            }
            public string Value
            {
                get { return value; }
            }
        }

        /// <summary>
        /// EOL is a line break token, with \r\n counting once. Unknown covers any single character
        /// that is not a letter, underscore, digit, quote, blank or listed symbol. Expr has no case
        /// for Unknown or EOL, so such characters vanish from converted expressions.
        /// </summary>
        private enum TokenKind { Unknown, Word, Number, QuotedString, WhiteSpace, Symbol, EOL, EOF }

        
        /// <summary>
        /// Scans an in-memory string one character at a time, with pos as the read index and line
        /// and column for positions; Next returns one token per call and keeps returning EOF once
        /// the input is used up.
        /// </summary>
        class StringTokenizer
        {
            /// <summary>
            /// Characters that become one-character Symbol tokens; operators such as &lt;&gt;,
            /// &gt;= and &lt;= are put together later by Expr. Characters not listed here, such as
            /// ':' or '#', come back as Unknown tokens.
            /// </summary>
            static char[] SymbolChars = {'=', '+', '-', '/', ',', '.', '*', '!', '(', ')', '[', ']', '<', '>', '\\', '&'};

            /// <summary>
            /// Sentinel returned by LA past the end of the data; a literal NUL character inside the
            /// data looks the same and also ends scanning.
            /// </summary>
            private const char EOF = '\0';
            int line;       // Current line
            int column;     // Current column
            int pos;        // Current position
            string data;    // Data to tokenize

            bool ignoreWhiteSpace;

            char[] symbolChars;

            public bool IgnoreWhiteSpace;

            /// <summary>
            /// saveLine, saveCol and savePos hold the start of the token being read; StartRead sets
            /// them and CreateToken(kind) uses them to cut out the token text.
            /// </summary>
            private int saveLine;

            private int saveCol;

            private int savePos;

            /// <summary>
            /// The whole reader is read into memory up front; tokenizing never touches the reader
            /// again.
            /// </summary>
            public StringTokenizer(System.IO.TextReader reader)
            {
                if (reader == null)
                {
                    throw new ArgumentNullException("reader");
                }
                data = reader.ReadToEnd();
                Reset();
            }

            public StringTokenizer(string data)
            {
                if (data == null)
                {
                    throw new ArgumentNullException("data");
                }
                this.data = data;
                Reset();
            }

            /// <summary>
            /// Line and column are 1-based, pos is 0-based.
            /// </summary>
            private void Reset()
            {
                ignoreWhiteSpace = false;
                symbolChars = SymbolChars;
                line = 1;
                column = 1;
                pos = 0;
            }

            /// <summary>
            /// Looks count characters ahead without consuming; any index at or beyond the end gives
            /// EOF, so callers test LA(0) before Consume, which does no bounds check of its own.
            /// </summary>
            protected char LA(int count)
            {
                if (pos + count >= data.Length)
                {
                    return EOF;
                }

                return data[pos + count];
            }

            /// <summary>
            /// Advances one character and one column; callers that pass a line break bump line and
            /// reset column themselves.
            /// </summary>
            protected char Consume()
            {
                char ch = data[pos];
                pos++;
                column++;

                return ch;
            }

            /// <summary>
            /// Uses the current position rather than a saved start; only EOF tokens are built this
            /// way.
            /// </summary>
            protected Token CreateToken(TokenKind kind, string value)
            {
                return new Token(kind, value, line, column);
            }
            /// <summary>
            /// Slices the data from the saved start to the current position, so StartRead must run
            /// before the token's first Consume.
            /// </summary>
            protected Token CreateToken(TokenKind kind)
            {
                string v = data.Substring(savePos, pos - savePos);
                return new Token(kind, v, saveLine, saveCol);
            }

            /// <summary>
            /// Looks ahead by running Next and then restoring line, column and pos. The saved-start
            /// fields stay changed, which does not matter because each sliced token calls StartRead
            /// before reading.
            /// </summary>
            public Token Peek()
            {
                int savedLine = line, savedColumn = column, savedPos = pos;
                Token tok = Next();
                line = savedLine; column = savedColumn; pos = savedPos;
                return tok;
            }

            /// <summary>
            /// Consumes the next token only when its upper-cased text equals Symbol, so Symbol must
            /// be passed in upper case, as in Skip("TOBASE64STRING"). Returns whether it matched;
            /// on a mismatch the position is unchanged.
            /// </summary>
            public bool Skip(String Symbol)
            {
                bool i = IgnoreWhiteSpace;
                IgnoreWhiteSpace = true;

                if (Peek().Value.ToUpper() == Symbol)
                {
                    Next();
                    IgnoreWhiteSpace = i;
                    return true;
                }
                IgnoreWhiteSpace = i;
                return false;
            }
            
            /// <summary>
            /// Dispatches on the first character: a digit starts a number, a letter or underscore a
            /// word, a double quote a string; listed symbols and any other character give a
            /// one-character token.
            /// </summary>
            public Token Next()
            {
                while (true)
                {
                    char la0 = LA(0);
                    switch (la0)
                    {
                        // \r followed by \n is taken as a single EOL token, so CRLF input counts
                        // one line, not two.
                        case '\r':
                            StartRead();
                            {
                                Consume();
                                if (LA(0) == '\n')
                                {
                                    Consume();
                                }
                                line++; column = 1;
                          
                                return CreateToken(TokenKind.EOL);
                            }
                        case '\n':
                            StartRead();
                            {
                                Consume();
                                line++; column = 1;
                                return CreateToken(TokenKind.EOL);
                            }
                        case '"':
                            return ReadString();
                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                            return ReadNumber();
                        // End of input gives a token with an empty value, and every further call
                        // gives it again.
                        case '\0':
                            return CreateToken(TokenKind.EOF, string.Empty);
                        case '\t':
                        case ' ':
                            if (ignoreWhiteSpace)
                            {
                                Consume();
                                continue;
                            }
                            else
                            {
                                return ReadWhitespace();
                            }

                        default:
                            {
                                if (Char.IsLetter(la0) || la0 == '_')
                                {
                                    return ReadWord();
                                }
                                else if (IsSymbol(la0))
                                {
                                    StartRead();
                                    Consume();
                                    return CreateToken(TokenKind.Symbol);
                                }
                                else
                                {
                                    StartRead();
                                    Consume();
                                    return CreateToken(TokenKind.Unknown);
                                }
                            }
                    }
                }
            }

            private void StartRead()
            {
                saveLine = line;
                saveCol = column;
                savePos = pos;
            }

            /// <summary>
            /// A run of spaces and tabs becomes one WhiteSpace token; Expr copies it through, so
            /// the spacing of the source expression survives in the output.
            /// </summary>
            protected Token ReadWhitespace()
            {
                StartRead();
                Consume();

                while (true)
                {
                    char la = LA(0);
                    if (la == ' ' || la == '\t')
                    {
                        Consume();
                    }
                    else
                    {
                        break;
                    }
                }

                var v = CreateToken(TokenKind.WhiteSpace);
                return v;
            }

            /// <summary>
            /// Accepts digits with at most one decimal point: "3.14.5" gives Number "3.14", Symbol
            /// "." and Number "5". ".5" is a symbol followed by a number, because only a digit
            /// leads here, and a minus sign is a separate '-' symbol.
            /// </summary>
            protected Token ReadNumber()
            {
                StartRead();
                // We read the first digit already for the determination of 
                // what kind of token it was..
                bool HasPoint = false;

                Consume();

                while (true)
                {
                    char la = LA(0);

                    if (Char.IsDigit(la))
                    {
                        Consume();
                    }
                    else if (la == '.' && !HasPoint)
                    {
                        HasPoint = true;
                        Consume();
                    }
                    else
                    {
                        break;
                    }
                }
                return CreateToken(TokenKind.Number);
            }

            /// <summary>
            /// After a letter or underscore, letters, digits and underscores continue the word:
            /// "Fields!Amount_2.Value" yields Word, Symbol '!', Word "Amount_2", Symbol '.', Word
            /// "Value".
            /// </summary>
            protected Token ReadWord()
            {
                StartRead();
                // We read first character already for the determination of
                // what kind of token it was...
                Consume();

                while (true)
                {
                    char la = LA(0);
                    if (!Char.IsLetter(la) && !Char.IsDigit(la) && la != '_')
                    {
                        break;
                    }

                    Consume();
                }

                return CreateToken(TokenKind.Word);
            }

            /// <summary>
            /// The token value keeps its surrounding quotes and any doubled quotes exactly as
            /// written. Line breaks inside the string advance the line count, and a string without
            /// a closing quote runs to the end of input.
            /// </summary>
            protected Token ReadString()
            {
                StartRead();
                Consume();  // Eat the beginning qoute...

                while (true)
                {
                    char la = LA(0);
                    if (la == EOF)
                    {
                        // Error? Unterminated string..
                        break;
                    }
                    else if (la == '\r')
                    {
                        Consume();
                        if (LA(0) == '\n')
                        {
                            Consume();
                        }
                        line++; column = 1;
                    }
                    else if (la == '\n')
                    {
                        Consume();
                        line++; column = 1;
                    }
                    else if (la == '\"')
                    {
                        // A doubled quote stands for a quote character and stays inside the
                        // string; a single quote followed by anything else ends it.
                        Consume();
                        if (LA(0) != '\"')
                        {
                            break;
                        }
                        Consume();
                    }
                    else
                    {
                        Consume();
                    }
                }
                return CreateToken(TokenKind.QuotedString);
            }

            /// <summary>
            /// Linear scan of the symbol list; it is short, so no lookup table is used.
            /// </summary>
            protected bool IsSymbol(char c)
            {
                for (int i = 0; i < symbolChars.Length; i++)
                {
                    if (symbolChars[i] == c)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// NonPublic is needed because the SkipLevel marker fields in the item classes are private.
        /// GetField does not return private fields declared on a base class, which is why
        /// TablixCellItem declares the SkipLevel fields of TextboxItem again.
        /// </summary>
        const System.Reflection.BindingFlags ReflectionFlags =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic |
            System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.FlattenHierarchy;

        /// <summary>
        /// Shared by all instances and created once by BuildHints.
        /// </summary>
        static ConversionHelper conversionHelper = null;

        /// <summary>
        /// Data items in declaration order; the constructor gives each column its item's position
        /// in this list, and ModifyDataItemId indexes this list with that position.
        /// </summary>
        public List<NavReportConvert.DataItem> DataItems;
        /// <summary>
        /// Text of the report's Code element; a later Code child overwrites an earlier one.
        /// </summary>
        public string Code;

        /// <summary>
        /// Running counter shared by GetTextBoxSection and TablixItem.WriteXml, so band and table
        /// names such as Header3 or Table3 are unique within one conversion.
        /// </summary>
        int SectionNo = 1;

        /// <summary>
        /// Controls by report item name, filled by SetMembers for controls that have a name and a
        /// Value or Hidden; used to inline ReportItems!Name references. Dictionary.Add throws when
        /// two such controls share a name.
        /// </summary>
        internal Dictionary<string, Control> ReportItems = new Dictionary<string, Control>();
        
        /// <summary>
        /// Pooled colour pair strings; a style's name is Style followed by its 1-based position
        /// here, so entries must only ever be appended.
        /// </summary>
        internal List<string> Styles = new List<string>();

        internal ReportItem Report = new ReportItem();
        /// <summary>
        /// Names of called functions missing from RdlFunctions, appended each time one is met, so
        /// the same name can appear more than once.
        /// </summary>
        internal List<string> UserdefinedFunctions = new List<string>();

        /// <summary>
        /// Maps upper-cased RDLC and custom-code function names to NavHelperFunction members.
        /// ToNavFunction looks names up after ToUpper, so every key must stay upper case. Several
        /// names share a target, for example INT and CINT both map to ToInt, and CALCPCT,
        /// CALCPROFITPCT and CALCORDERPROFITPCT all map to CalcPct.
        /// </summary>
        static Dictionary<string, string> RdlFunctions = new Dictionary<string, string>()
        {
             {"COUNTROWS","CountRows"},
             {"COUNTDISTINCT","CountDistinct"},
             {"ISNULLOREMPTY","IsNullOrEmpty"},
             {"ROUND","Round"},
             {"SUM","Sum"},
             {"FIRST","First"},
             {"PREVIOUS","Previous"},
             {"LAST","Last"},
             {"CHR","Chr"},
             {"TRIM","Trim"},
             {"IIF","IIF"},
             {"BLANKZERO","BlankZero"},
             {"BLANKPOS","BlankPos"},
             {"BLANKZEROANDPOS","BlankZeroAndPos"},
             {"BLANKNEG","BlankNeg"},
             {"BLANKNEGANDZERO","BlankNegAndZero"},
             
            {"INT","ToInt"},
            {"DECIMAL","ToDecimal"},
            {"FLOAT","ToFloat"},
            {"TEXT","ToString"},
            {"CINT","ToInt"},
            {"CDEC","ToDecimal"},
            {"CFLOAT","ToFloat"},
            {"CSTR","ToString"},
            {"CDATE","ToDate"},
            
            {"LEN","Len"},
            {"INSTR","InStr"},
            {"LEFT","Left"},
            {"RIGHT","Right"},
            {"SPLIT","Split"},
            // Crossed on purpose: the engine's NavHelperFunction.TrimEnd trims the start and
            // TrimStart the end (025 ScriptHelperFunctions), so LTRIM still trims the start.
            {"LTRIM","TrimEnd"},
            {"REPLACE","Replace"},
            {"RTRIM","TrimStart"},
            {"SUBSTRING","Substring"},
            {"UCASE","Upper"},
            {"LCASE","Lower"},

            {"RUNNINGVALUE","RunningValue"},
            {"CALCPCT","CalcPct"},
            {"CALCLEFT","CalcLeft"},
            {"CALCRIGHT","CalcRight"},
            {"ROWNUMBER","RowNumber"},
            {"ISEMPTY","IsNull"},
            {"ISNOTHING","IsNull"},
            {"ISNEWPAGE","IsNewPage"},
            {"LINESCOUNTER","LinesCounter"},
            {"LINESCOUNTER2","LinesCounter2"},
            {"SHOWALLLINESCOUNTER","ShowAllLinesCounter"},
            {"SHOWALLLINESCOUNTER2","ShowAllLinesCounter2"},
            {"SETFOOTERTEXT","SetFooterText"},
            {"BLANKTOZERO","BlankToZero"},
            {"NEGVALUE","NegValue"},
            {"CUTONLYFIRSTLETTERS","CutOnlyFirstLetters"},
            {"GETPAGENUMBER","GetPageNumber"},
            {"RESETPAGENUMBER","ResetPageNumber"},
            {"NEGATIVEVALUESFUNC","NegativeValuesFunc"},
            {"SETPICTURE","SetPicture"},
            {"GETPICTURE","GetPicture"},
            {"COUNT","Count"},
            {"AVERAGEFUNC","AverageFunc"},
            {"CALCCOSTPERUNIT","CalcCostPerUnit"},
            {"FORMATADDRESS","FormatAddress"},
            {"GETCOPYTEXT","GetCopyText"},
            {"CALCINVDISC","CalcInvDisc"},
            {"CALCINDICATORPCT","CalcIndicatorPct"},
            {"HIDEROW","HideRow"},
            {"HIDEROW2","HideRow2"},
            {"CUTONLYFOURLETTERS","CutOnlyFourLetters"},
            {"NUMOFPAGE","NumOfPage"},
            {"CALCPROFITAMOUNT","CalcProfitAmount"},
            {"CALCORDERPROFITPCT","CalcPct"},
            {"CHOOSE","Choose"},
            {"HIDEONCE","HideOnce"},
            {"GETHIDEFILTERS","HideNext"},
            {"ISSHOWN","IsShown"},
            {"HIDEFOOTER","HideFooter"},
            {"MUSTGROUPFOOTERPRINT","MustGroupFooterPrint"},
            {"FORMATAMOUNT","FormatAmount"},
            {"SETTEXTPAGE","SetTextPage"},
            {"GETPAGEFOOTER","GetPageFooter"},
            {"SETREPORTTITLE","SetReportTitle"},
            {"CALCPROFITPCT","CalcPct"},
            {"NOTBLANKZERO","NotBlankZero"},
            {"GETLINES","GetLines"},
            {"SHOWNUMBEROFLINESPERONEPAGE","ShowNumberOfLinesPerOnePage"},
            {"NUMBEROFLINESPERONEPAGE","NumberOfLinesPerOnePage" },
            {"CODECHANGED", "CodeChanged" },
            {"GETTEXTPAGE", "GetTextPage" },
            {"SETCOMPANYNAME", "SetCompanyName" },
            {"SETPAGECAPTION", "SetPageCaption" },
            {"SUMOFLINESPERONEPAGE", "SumOfLinesPerOnePage" },
            {"GETGROUPPAGENUMBER", "GetGroupPageNumber" },
            {"SHOWFOOTER", "ShowFooter" },
            {"GETREPORTTITLE", "GetReportTitle" },
            {"GETCOMPANYNAME", "GetCompanyName" },
            {"GETPAGECAPTION", "GetPageCaption" },
            {"FORMAT", "Format" },
            {"RND", "Rnd" },

        };

        /// <summary>
        /// Every dataset field name, plus Name followed by Caption for columns that include their
        /// caption, mapped to its source expression, data item and item position; Expr consults it
        /// to record which columns an expression uses.
        /// </summary>
        public Dictionary<string, DataSetColumn> AllColumns = new Dictionary<string, DataSetColumn>();
        /// <summary>
        /// Field names paired with their data item id in declaration order; each data item is first
        /// marked by an entry whose key is '£' followed by its id.
        /// </summary>
        public List <KeyValuePair<string, string>> DataItemColumns = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Field name lists captured from Code.SetData calls, keyed by their trailing set number
        /// and read back by Code.GetData in Expr.
        /// </summary>
        public Dictionary<int, string[]> Data = new Dictionary<int, string[]>();

        /// <summary>
        /// The order here matters: columns must be known before the XML is read, reading fills
        /// ReportItems, and only then can references between controls be inlined and SetData lists
        /// collected.
        /// </summary>
        internal RDLC(XmlDocument Doc, List<NavReportConvert.DataItem> DataItems)
        {   
            this.DataItems = DataItems;
            int nr = 0;
            foreach (NavReportConvert.DataItem dataItemItem in DataItems)
            {

                DataItemColumns.Add(new KeyValuePair<string, string>("£" + dataItemItem.DataItemId, dataItemItem.DataItemId));
                foreach (NavReportConvert.Column Column in dataItemItem.Columns)
                {
                    // Dictionary.Add throws on a repeated DataSetFieldName, so field names must be
                    // unique across all data items.
                    AllColumns.Add(Column.DataSetFieldName, new DataSetColumn(Column.SourceExpr, dataItemItem.DataItemId, nr));
                    DataItemColumns.Add(new KeyValuePair<string, string>(Column.DataSetFieldName, dataItemItem.DataItemId));
                    // A caption column gets the same data item and position as its source column,
                    // so an expression using AmountCaption binds to the same data item as Amount.
                    if (Column.Value("IncludeCaption") == "Yes"){
                        DataItemColumns.Add(new KeyValuePair<string, string>(Column.DataSetFieldName + "Caption", dataItemItem.DataItemId));
                        AllColumns.Add(Column.DataSetFieldName + "Caption", new DataSetColumn(Column.SourceExpr, dataItemItem.DataItemId, nr));

                    }
                }
                nr++;
            }


            Data.Clear();


            // Only a top-level Report element is read; SetMembers maps its children onto the
            // Report object tree by element name.
            foreach (XmlNode Node in Doc.ChildNodes)
            {
                if (Node.Name == "Report")
                {
                    SetMembers(Report, Node.ChildNodes, "", null);
                    foreach (XmlNode ReportNode in Node.ChildNodes)
                    {
                        if (ReportNode.Name == "Code")
                        {
                            Code = ReportNode.InnerText;
                        }
                    }
                }
            }

            // Runs after parsing, so every named control is already in ReportItems when its
            // references are inlined.
            foreach (Control Ctrl in ReportItems.Values)
            {
                ReplaceReportItem(ref Ctrl.Value);
                ReplaceReportItem(ref Ctrl.Hidden);              

                bool precode = false;
                // A control whose Value or Hidden starts with Code.SetData( in any letter case
                // feeds the Data table; Value is tested first and is used when both match.
                if ( ((precode = Ctrl.Value != null && Ctrl.Value.ToUpper().StartsWith("CODE.SETDATA(")) ||
                    (Ctrl.Hidden != null && Ctrl.Hidden.ToUpper().StartsWith("CODE.SETDATA("))))
                {
                    string code = precode ? Ctrl.Value : Ctrl.Hidden;

                    // Looks for a comma within the last nine characters, which separates the
                    // trailing set number. For "...Fields!B.Value, 2)" the loop stops at the
                    // comma, and the text between it and the final character, " 2", parses as 2.
                    int i = code.Length - 1;
                    for (; i > code.Length - 10; i--)
                    {
                        if (code[i] == ',') break;
                    }
                    
                    int pos;
                    // With no comma found, the field list runs up to the final character and the
                    // set number is 1; a trailing part that does not parse as a number also gives
                    // set 1.
                    if (i == code.Length - 10)
                    {
                        i = code.Length - 1;
                        pos = 1;
                    }
                    else if (!int.TryParse(code.Substring(i+1, code.Length - 1 - (i+1)), out pos )) 
                    {
                        pos = 1;
                    }

                    // Cuts a fixed prefix length off the front and the part from i on, removes
                    // spaces and splits on the Chr(177) separator, so "Fields!A.Value + Chr(177) +
                    // Fields!B.Value" becomes two parts.
                    var fields = code.Substring("=Code.SetData(".Length, i - "=Code.SetData(".Length).Replace(" ", "").Split(new string[] { "+Chr(177)+", "Chr(177)+" }, StringSplitOptions.None);
                    for(int j = 0; j < fields.Length; j++)
                    {
                        // Keeps the text between the first '!' and .Value, so Fields!A.Value
                        // becomes A. A part without .Value becomes null but keeps its slot, so
                        // GetData numbers still line up with the call's argument order.
                        int x = fields[j].IndexOf('!') + 1;
                        int y = fields[j].IndexOf(".Value");
                        fields[j] = y != -1 ? fields[j].Substring(x, y - x) : null;
                    }

                    // The first SetData seen for a set number is kept; later ones with the same
                    // number are ignored.
                    if (!Data.ContainsKey(pos))
                    {
                        Data.Add(pos, fields);
                    }
                }
            }

            // Creates the shared conversion helper on first use only.
            BuildHints();
        }

        /// <summary>
        /// Indented output with CRLF line breaks; XmlWriterToString depends on this layout when it
        /// cuts off the declaration.
        /// </summary>
        public static XmlWriter CreateXmlWriter(MemoryStream ms)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineChars = "\r\n";
            return XmlWriter.Create(ms, settings);
        }

        public static string XmlWriterToString(XmlWriter x, MemoryStream ms)
        {
            x.Flush();
            byte[] bytes = ms.ToArray();
            // The writer emits the XML declaration itself. The three extra characters are the byte
            // order mark that UTF-8 writes by default and the CRLF the indenting writer puts after
            // the declaration, so the result starts at the first element.
            return Encoding.UTF8.GetString(bytes).Substring("<?xml version=\"1.0\" encoding=\"utf-8\"?>".Length + 3);
        }

        /// <summary>
        /// Considers only columns of the chosen data item: a column flagged First makes the section
        /// a Header, one flagged Last or used inside Sum makes it a Footer. Each matching entry
        /// overwrites the previous decision, so with mixed flags the last matching entry enumerated
        /// decides.
        /// </summary>
        public void ModifySectionType(Dictionary<string, ColumnFlags> Columns, string DataItemId, ref string SectionType)
        {
            foreach (KeyValuePair<string, ColumnFlags> Item in Columns)
            {
                if (Item.Value.Column.DataItemId == DataItemId)
                {
                    if (Item.Value.IsFirst)
                    {
                        SectionType = "Header";
                    }
                    else if (Item.Value.IsLast || Item.Value.IsTotal)
                    {
                        SectionType = "Footer";
                    }
                }
            }
        }

        /// <summary>
        /// Builds one band for loose controls. A first pass converts each control's value and
        /// hidden expression only to fill Columns, which then settles the data item and section
        /// type before anything is written. Returns null when there are no controls.
        /// </summary>
        public RDLSection GetTextBoxSection(string SectionType, string DataItemId, float SectionHeight, List<Control> Controls)
        {
            Dictionary<string, ColumnFlags> Columns = new Dictionary<string, ColumnFlags>();
            MemoryStream ms = new MemoryStream();
            XmlWriter x = CreateXmlWriter(ms);
            foreach (Control Ctrl in Controls)
            {
                Ctrl.DataSetFieldName(this, Columns);
                Visible(Ctrl.Hidden, Columns);
            }
            ModifyDataItemId(Columns, ref DataItemId);
            ModifySectionType(Columns, DataItemId, ref SectionType);

            // Post-increment: when SectionNo is 3, a Header band is named Header3 and the next
            // section gets number 4.
            string SectionName = SectionType + (SectionNo++).ToString();

            x.WriteStartElement("Item1");
            x.WriteAttributeString("ControlType", "AlveZa" + SectionType + "Band");
            x.WriteAttributeString("HeightF", FormatFloat(SectionHeight));
            x.WriteAttributeString("Name", SectionName);
            // 254 dots per inch makes one unit a tenth of a millimetre, the unit ParseFloat
            // returns.
            x.WriteAttributeString("Dpi", "254");
            x.WriteAttributeString("PrintOnEveryPage", "true");
            x.WriteAttributeString("Signature", "FromRDLC");
            x.WriteStartElement("Controls");

            int CtrlNo = 1;
            foreach (Control Ctrl in Controls)
            {
                // Controls become Item1, Item2 and so on inside the Controls element, in list
                // order.
                Ctrl.WriteXml(this, x, CtrlNo++, SectionHeight, Columns);
            }

            x.WriteEndElement();
            x.WriteEndElement();

            if (Controls.Count <= 0)
            {
                return null;
            }

            return new RDLSection(SectionType, SectionName, Columns, XmlWriterToString(x, ms), DataItemId, null, null, false, null, false);
        }

        /// <summary>
        /// Converts an RDL length to tenths of a millimetre: "2.5cm" gives 250, "3mm" 30, "1in" 254
        /// and "72pt" 254. A number with no recognised unit is returned unchanged, which lets
        /// already converted strings such as the margin properties be parsed again. Null gives 0,
        /// and text with no digit or point throws.
        /// </summary>
        public static float ParseFloat(string Value)
        {
            if (Value == null)
            {
                return 0;
            }

            Match m = Regex.Match(Value, @"(?'Number'[.0-9]+)(?'Unit'\w*)");
            if (m.Success)
            {
                float Number = float.Parse(m.Groups["Number"].Value, CultureInfo.InvariantCulture);
                switch (m.Groups["Unit"].Value)
                {
                    case "cm":
                        return Number * 100;
                    case "mm":
                        return Number * 10;
                    case "in":
                        return Number * 2.54f * 100;
                    case "pt":
                        return Number * 2.54f * 100 / 72;
                    default:
                        return Number;
                }
            }

            throw new Exception(string.Format("Illegal value {0}", Value));
        }

        /// <summary>
        /// Converts a length to whole points, truncating: "1cm" gives 28, "2mm" 5 and "0.5in" 36.
        /// Points and unknown units return the number text unchanged, and null gives "0".
        /// </summary>
        public static string ConvertToPt(string Value)
        {
            if (Value == null)
            {
                return "0";
            }

            Match m = Regex.Match(Value, @"(?'Number'[.0-9]+)(?'Unit'\w*)");
            float Number;
            if (m.Success && float.TryParse(m.Groups["Number"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out Number))
            {
                switch (m.Groups["Unit"].Value)
                {
                    case "cm":
                        return ((int)(Number * 72 / 2.54f)).ToString();
                    case "mm":
                        return ((int)(Number * 72 / 25.4f)).ToString();
                    case "in":
                        return ((int)(Number * 72)).ToString();
                    default:
                        return m.Groups["Number"].Value;
                }
            }

            throw new Exception(string.Format("Illegal value {0}", Value));
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, so a value such as 12.5 is written
        /// the same way on every machine.
        /// </summary>
        public static string FormatFloat(float Value)
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: "1.5cm" becomes "150".
        /// </summary>
        public static string Convert(string Value)
        {
            return FormatFloat(ParseFloat(Value));
        }

        /// <summary>
        /// Elements whose text is an expression: SetMember strips a leading '=' from these or
        /// quotes plain text, and joins repeated occurrences with +.
        /// </summary>
        private static bool IsExpr(string Expr)
        {
            return Expr == "Value" || Expr == "Hidden" || Expr == "FilterExpression" || Expr == "GroupExpression";
        }

        /// <summary>
        /// Stores one XML element into the field of o named Prefix plus the element name and
        /// returns the object SetMembers should descend into next: o itself after a store, or the
        /// value already held by a non-expression field. Missing fields are ignored.
        /// </summary>
        internal static object SetMember(object o, XmlNode Node, string Prefix = "")
        {
            FieldInfo Field = o.GetType().GetField(Prefix + Node.Name, ReflectionFlags);
            if (Field == null)
            {
                return o;
            }

            // For Value "=Fields!A.Value" this gives Fields!A.Value; for plain text Total it gives
            // "Total" with quotes, so literals stay string literals in converted expressions.
            // TrimStart removes every leading '='.
            string ExprText = Node.InnerText.StartsWith("=") ? Node.InnerText.TrimStart('=') : "\"" + Node.InnerText + "\"";
            object Current = Field.GetValue(o);
            // First occurrence: an XmlNode field keeps the node itself, other fields take the
            // element text, and empty text leaves the field null.
            if (Current == null)
            {
                if (Field.FieldType == typeof(XmlNode))
                {
                    Field.SetValue(o, Node);
                }
                else if (Node.InnerText != "")
                {
                    Field.SetValue(o, IsExpr(Node.Name) ? ExprText : Node.InnerText);
                }
                return o;
            }

            // A second Value or Hidden for the same object is appended with +: text runs "A" and
            // =Fields!B.Value become "A" + Fields!B.Value.
            if (IsExpr(Node.Name))
            {
                Field.SetValue(o, Current + " + " + ExprText);
                return o;
            }

            // A non-null field that is not an expression is returned, so SetMembers descends into
            // the object it holds, such as the pre-created Body or Page objects.
            return Current;
        }

        /// <summary>
        /// Maps XML children onto fields of o by element name plus Prefix, depth-first. Nodes with
        /// no matching field are skipped, which also skips text and comment nodes because their
        /// names start with '#'. A SkipLevel field makes its element transparent, a list field gets
        /// a new entry per element, and any other field is filled by SetMember.
        /// </summary>
        private void SetMembers(object o, XmlNodeList Nodes, string Prefix = "", string Name = null)
        {
            foreach (XmlNode Node in Nodes)
            {
                FieldInfo Field = o.GetType().GetField(Prefix + Node.Name, ReflectionFlags);
                if (Field == null)
                {
                    continue;
                }

                if (Field.FieldType == typeof(SkipLevel))
                {
                    // A Name attribute on a transparent wrapper names the enclosing object only
                    // when it has no name yet.
                    XmlNode NameAttribute = Node.Attributes.GetNamedItem("Name");
                    if (NameAttribute != null)
                    {
                        FieldInfo NameField = o.GetType().GetField("Name", ReflectionFlags);
                        if (NameField != null && NameAttribute.Value != null && NameField.GetValue(o) == null)
                        {
                            NameField.SetValue(o, NameAttribute.Value);
                        }
                    }
                    SetMembers(o, Node.ChildNodes, Prefix, NameAttribute != null ? NameAttribute.Value : null);
                }
                else
                {
                    XmlNode NameAttribute = Node.Attributes.GetNamedItem("Name");
                    if (NameAttribute != null)
                    {
                        Name = NameAttribute.Value;
                    }

                    // Each element that matches a List<T> field adds a new T built with its
                    // parameterless constructor, so every item class used in a list needs one.
                    if (Field.FieldType.IsGenericType && Field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        object Item = Field.FieldType.GetGenericArguments()[0].GetConstructor(Type.EmptyTypes).Invoke(null);
                        object List = Field.GetValue(o);
                        List.GetType().GetMethod("Add", new Type[] { Item.GetType() }).Invoke(List, new object[] { Item });

                        FieldInfo NameField = Item.GetType().GetField(Prefix + "Name", ReflectionFlags);
                        if (NameField != null && Name != null)
                        {
                            NameField.SetValue(Item, Name);
                        }

                        if (Node.ChildNodes != null)
                        {
                            SetMembers(Item, Node.ChildNodes, Prefix, null);
                        }

                        // A control is registered by name only when it carries a Value or Hidden
                        // expression, the parts ReportItems lookups use.
                        Control Ctrl = Item as Control;
                        if (Ctrl != null && Ctrl.Name != null && (Ctrl.Value != null || Ctrl.Hidden != null))
                        {
                            ReportItems.Add(Ctrl.Name, Ctrl);
                        }
                    }
                    else
                    {
                        // Name is set on o here and again on the object SetMember returns, because
                        // that may be o or a nested object.
                        FieldInfo NameField = o.GetType().GetField(Prefix + "Name", ReflectionFlags);
                        if (NameField != null && Name != null)
                        {
                            NameField.SetValue(o, Name);
                        }

                        object Member = SetMember(o, Node, Prefix);
                        NameField = Member.GetType().GetField(Prefix + "Name", ReflectionFlags);
                        if (NameField != null && Name != null)
                        {
                            NameField.SetValue(Member, Name);
                        }

                        if (Node.ChildNodes != null)
                        {
                            SetMembers(Member, Node.ChildNodes, Prefix, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each report section, adds the page header band, then the body sections in layout
        /// order, then the page footer band; header and footer heights go through ParseFloat, and
        /// null bands are left out.
        /// </summary>
        internal List<RDLSection> GetSections(string DefaultDataItemId)
        {
            List<RDLSection> Sections = new List<RDLSection>();
            foreach (ReportSectionsItem ReportSections in Report.ReportSections)
            {
                foreach (ReportSectionItem ReportSection in ReportSections.ReportSection)
                {
                    RDLSection Header = ReportSection.Page.PageHeader.ReportItems.GetTextBoxSection(this, "Header", DefaultDataItemId, ParseFloat(ReportSection.Page.PageHeader.Height));
                    if (Header != null)
                    {
                        Sections.Add(Header);
                    }

                    foreach (ReportItemsItem Items in ReportSection.Body.ReportItems)
                    {
                        foreach (RDLSection Section in Items.GetSections(this, DefaultDataItemId))
                        {
                            Sections.Add(Section);
                        }
                    }

                    RDLSection Footer = ReportSection.Page.PageFooter.ReportItems.GetTextBoxSection(this, "Footer", DefaultDataItemId, ParseFloat(ReportSection.Page.PageFooter.Height));
                    if (Footer != null)
                    {
                        Sections.Add(Footer);
                    }
                }
            }
            return Sections;
        }

        /// <summary>
        /// Removes or replaces each match of Search, comparing upper-cased builder characters with
        /// Search as given, so Search must be upper case to match mixed-case text.
        /// </summary>
        private static StringBuilder Replace(StringBuilder Builder, string Search, string NewValue = null)
        {
            for (int i = 0; i < Builder.Length; i++)
            {
                int j = 0;
                for (; j < Search.Length; j++)
                {
                    if (i + j >= Builder.Length || char.ToUpper(Builder[i + j]) != Search[j])
                    {
                        break;
                    }
                }

                if (j == Search.Length)
                {
                    Builder = Builder.Remove(i, Search.Length);
                    if (NewValue != null)
                    {
                        Builder = Builder.Insert(i, NewValue);
                        i += NewValue.Length;
                    }
                }
            }
            return Builder;
        }

        /// <summary>
        /// True when any token, including symbols and whitespace, equals DataSetFieldName exactly;
        /// a name inside a longer word does not count, so Amount is not found in AmountLCY.
        /// </summary>
        internal static bool Contains(string Expr, string DataSetFieldName)
        {
            if (Expr != null)
            {
                StringTokenizer tok = new StringTokenizer(Expr);
                Token token;
                do
                {
                    token = tok.Next();
                    if (token.Value == DataSetFieldName)
                    {
                        return true;
                    }
                } while (token.Kind != TokenKind.EOF);
            }
            return false;
        }

        /// <summary>
        /// Static form so nested item classes can call Visible with the RDLC instance they were
        /// given.
        /// </summary>
        internal static string Visible(RDLC Rdlc, string Hidden, Dictionary<string, ColumnFlags> Columns)
        {
            return Rdlc.Visible(Hidden, Columns);
        }

        /// <summary>
        /// Turns a Hidden expression into a show condition: blank gives null, a SetData call gives
        /// "false", an IIF becomes IIFNOT with the same arguments, "true" gives "false", and
        /// anything else is negated. Example: Hidden "=Fields!Qty.Value = 0" converts to Qty == 0
        /// and yields !(Qty == 0).
        /// </summary>
        internal string Visible(string Hidden, Dictionary<string, ColumnFlags> Columns)
        {
            if (Hidden == null || Hidden.Trim() == "")
            {
                return null;
            }

            if (Hidden.ToUpper().StartsWith("CODE.SETDATA("))
            {
                return "false";
            }

            string HiddenExpr = Expr(Hidden, Columns);
            // Expr returns null for IsNothing tests and SetData calls; such a condition is dropped
            // and the caller sees null.
            if (HiddenExpr == null)
            {
                return null;
            }

            if (HiddenExpr.StartsWith("NavHelperFunction.IIF("))
            {
                return "NavHelperFunction.IIFNOT(" + HiddenExpr.Substring("NavHelperFunction.IIF(".Length);
            }

            if (HiddenExpr == "true")
            {
                return "false";
            }

            return "!(" + HiddenExpr + ")";
        }

        /// <summary>
        /// Handles a word that may be a function or a column. A name followed by '(' or coming
        /// after Code. is looked up in RdlFunctions; names not found there are recorded in
        /// UserdefinedFunctions and kept. When Columns is given and the word is in AllColumns, it
        /// is recorded with the current Sum, First and Last flags. The word's own text is returned
        /// unless it was mapped.
        /// </summary>
        private string ToNavFunction(StringTokenizer tok, Token token, bool IsCode, Dictionary<string, ColumnFlags> Columns, bool IsTotal, bool IsFirst, bool IsLast)
        {
            bool IsFunction = tok.Peek().Value == "(";
            if (IsFunction || IsCode)
            {
                string NavFunction;
                if (RdlFunctions.TryGetValue(token.Value.ToUpper(), out NavFunction))
                {
                    // Round( becomes NavHelperFunction.Round(, while Code.GetPageNumber with no
                    // parentheses becomes NavHelperFunction.GetPageNumber() so it is still a call.
                    return "NavHelperFunction." + NavFunction + (IsFunction ? "" : "()");
                }
                UserdefinedFunctions.Add(token.Value);
            }

            // Unknown function names also reach this point, but only names present in AllColumns
            // are added.
            if (Columns != null)
            {
                ColumnFlags Flags;
                if (Columns.TryGetValue(token.Value, out Flags))
                {
                    // Flags accumulate: a column used both plainly and inside Sum ends up marked
                    // as a total.
                    Flags.IsTotal |= IsTotal;
                    Flags.IsFirst |= IsFirst;
                    Flags.IsLast |= IsLast;
                }
                else
                {
                    DataSetColumn Column;
                    if (AllColumns.TryGetValue(token.Value, out Column))
                    {
                        Columns.Add(token.Value, new ColumnFlags(Column, IsTotal, IsFirst, IsLast));
                    }
                }
            }

            return token.Value;
        }

        /// <summary>
        /// Rewrites an RDLC expression into script text token by token, recording used columns in
        /// Columns when it is given. Returns null for expressions that contain IsNothing or
        /// Code.SetData. Example: =Fields!A.Value &amp; " kg" gives A + " kg".
        /// </summary>
        internal string Expr(string RdlcExpr, Dictionary<string, ColumnFlags> Columns)
        {
            if (RdlcExpr == null)
            {
                return null;
            }

            StringTokenizer tok = new StringTokenizer(RdlcExpr.Trim());
            StringBuilder sb = new StringBuilder("");
            // Only a '=' that is the very first token is dropped; the input was trimmed first so
            // leading blanks do not block it.
            tok.Skip("=");

            Token token;
            // Parentheses counts opening parentheses only and decides at the end whether one outer
            // pair is stripped. SumLevel, FirstLevel and LastLevel track nesting inside Sum(,
            // First( and Last(, so each flag ends at the matching ')'.
            int Parentheses = 0;
            int SumLevel = 0;
            int FirstLevel = 0;
            int LastLevel = 0;
            bool IsTotal = false;
            bool IsFirst = false;
            bool IsLast = false;

            do
            {
                token = tok.Next();
                switch (token.Kind)
                {
                    case TokenKind.QuotedString:
                        // "True" and "False" as string literals, in any letter case, become
                        // boolean literals; other strings keep their quotes.
                        switch (token.Value.Trim('"').ToLower())
                        {
                            case "true":
                                sb.Append("true");
                                break;
                            case "false":
                                sb.Append("false");
                                break;
                            default:
                                sb.Append(token.Value);
                                break;
                        }
                        break;

                    // Numbers and whitespace are copied unchanged.
                    case TokenKind.Number:
                    case TokenKind.WhiteSpace:
                        sb.Append(token.Value);
                        break;

                    case TokenKind.Symbol:
                        switch (token.Value.ToUpper())
                        {
                            // Inside an aggregate each '(' adds a level: for Sum((A + B)) the
                            // level reaches 2 and returns to 0 only at the second ')', so both A
                            // and B are flagged as totals.
                            case "(":
                                if (IsTotal) SumLevel++;
                                if (IsFirst) FirstLevel++;
                                if (IsLast) LastLevel++;
                                Parentheses++;
                                sb.Append(token.Value);
                                break;
                            case ")":
                                if (IsTotal)
                                {
                                    SumLevel--;
                                    if (SumLevel == 0) IsTotal = false;
                                }
                                if (IsFirst)
                                {
                                    FirstLevel--;
                                    if (FirstLevel == 0) IsFirst = false;
                                }
                                if (IsLast)
                                {
                                    LastLevel--;
                                    if (LastLevel == 0) IsLast = false;
                                }
                                sb.Append(token.Value);
                                break;
                            // '>' followed by '=' becomes >=; '<' followed by '>' becomes != and
                            // by '=' becomes <=. A lone '=' is a comparison in RDLC and becomes
                            // ==.
                            case ">":
                                sb.Append(tok.Skip("=") ? ">=" : token.Value);
                                break;
                            case "<":
                                if (tok.Skip(">"))
                                {
                                    sb.Append("!=");
                                }
                                else if (tok.Skip("="))
                                {
                                    sb.Append("<=");
                                }
                                else
                                {
                                    sb.Append(token.Value);
                                }
                                break;
                            case "=":
                                sb.Append("==");
                                break;
                            // '&' is string concatenation in RDLC and maps to +.
                            case "&":
                                sb.Append("+");
                                break;
                            // .Value and .ToString, with an empty () after them, are dropped, so
                            // Fields!A.Value.ToString() reduces to A; any other member access
                            // keeps its dot.
                            case ".":
                                string NextWord = tok.Peek().Value.ToUpper();
                                if (NextWord == "VALUE" || NextWord == "TOSTRING")
                                {
                                    token = tok.Next();
                                    if (tok.Skip("("))
                                    {
                                        tok.Skip(")");
                                    }
                                }
                                else
                                {
                                    sb.Append(token.Value);
                                }
                                break;
                            default:
                                sb.Append(token.Value);
                                break;
                        }
                        break;

                    case TokenKind.Word:
                        switch (token.Value.ToUpper())
                        {
                            // Max and Min names are dropped and their parenthesized argument
                            // remains, so Max(Fields!A.Value) becomes (A).
                            case "MAX":
                            case "MIN":
                                break;
                            // Sum, First and Last set their flag only when followed by '('; the
                            // name itself is mapped by ToNavFunction to NavHelperFunction.Sum and
                            // so on, which returns before any column check.
                            case "SUM":
                            case "FIRST":
                            case "LAST":
                                if (tok.Peek().Value == "(")
                                {
                                    if (token.Value.ToUpper() == "SUM") IsTotal = true;
                                    if (token.Value.ToUpper() == "FIRST") IsFirst = true;
                                    if (token.Value.ToUpper() == "LAST") IsLast = true;
                                }
                                sb.Append(ToNavFunction(tok, token, false, Columns, IsTotal, IsFirst, IsLast));
                                break;
                            // Globals!Name and User!Name map to report properties; an unlisted
                            // name after '!' is copied as written, and without '!' the word itself
                            // is kept.
                            case "GLOBALS":
                            case "USER":
                                if (tok.Skip("!"))
                                {
                                    token = tok.Next();
                                    switch (token.Value.ToUpper())
                                    {
                                        case "PAGENUMBER":
                                            sb.Append("CurrReport.PageNo");
                                            break;
                                        case "TOTALPAGES":
                                            sb.Append("CurrReport.PageCount");
                                            break;
                                        case "USERID":
                                            sb.Append("CurrReport.UserId");
                                            break;
                                        case "EXECUTIONTIME":
                                            sb.Append("CurrReport.Today");
                                            break;
                                        case "PAGE_LBL":
                                            sb.Append("CurrReport.PageCaption");
                                            break;
                                        default:
                                            sb.Append(token.Value);
                                            break;
                                    }
                                }
                                else
                                {
                                    sb.Append(token.Value);
                                }
                                break;
                            // Any IsNothing makes the whole expression null, which Visible treats
                            // as having no condition.
                            case "ISNOTHING":
                                return null;
                            case "TRUE":
                                sb.Append("true");
                                break;
                            case "FALSE":
                                sb.Append("false");
                                break;
                            case "NOT":
                                sb.Append("!");
                                break;
                            case "AND":
                                sb.Append("&&");
                                break;
                            case "OR":
                                sb.Append("||");
                                break;
                            case "TIMEOFDAY":
                                sb.Append("CurrReport.Time");
                                break;
                            // Consumes tokens up to and including the first ')' or the end, and
                            // puts the current page number in place of the call.
                            case "GETGROUPPAGENUMBER":
                                do
                                {
                                    token = tok.Next();
                                } while (token.Value != ")" && token.Kind != TokenKind.EOF);
                                sb.Append("CurrReport.PageNo");
                                break;
                            // String.X and System.X lose their prefix, and the member name is
                            // converted as the next token; without a following dot the word is
                            // kept.
                            case "STRING":
                            case "SYSTEM":
                                if (!tok.Skip("."))
                                {
                                    sb.Append(token.Value);
                                }
                                break;
                            // ReportItems!Name is replaced by that control's converted Value,
                            // recursively; unknown names and controls without a Value become ''.
                            // The .Value that follows is dropped by the '.' case.
                            case "REPORTITEMS":
                                if (tok.Skip("!"))
                                {
                                    token = tok.Next();
                                    Control Ctrl;
                                    if (ReportItems.TryGetValue(token.Value, out Ctrl) && Ctrl.Value != null)
                                    {
                                        sb.Append(Expr(Ctrl.Value, Columns));
                                    }
                                    else
                                    {
                                        sb.Append("''");
                                    }
                                }
                                else
                                {
                                    sb.Append(token.Value);
                                }
                                break;
                            // Parameters! and Fields! prefixes vanish, leaving the bare name for
                            // ToNavFunction to match against AllColumns.
                            case "PARAMETERS":
                            case "FIELDS":
                                if (!tok.Skip("!"))
                                {
                                    sb.Append(token.Value);
                                }
                                break;
                            // Convert.ToBase64String and Convert.FromBase64String are dropped,
                            // leaving only their parenthesized argument.
                            case "CONVERT":
                                if (tok.Skip(".") && !tok.Skip("TOBASE64STRING"))
                                {
                                    tok.Skip("FROMBASE64STRING");
                                }
                                break;
                            case "NOTHING":
                                sb.Append("null");
                                break;
                            // Code.SetData makes the whole result null, because such calls only
                            // feed the Data table. Code.GetData(n, m) is replaced by field n of
                            // set m, and other Code members go through ToNavFunction as functions.
                            case "CODE":
                                if (tok.Skip("."))
                                {
                                    token = tok.Next();
                                    if (token.Value.ToUpper() == "SETDATA")
                                    {
                                        return null;
                                    }

                                    if (token.Value.ToUpper() == "GETDATA")
                                    {
                                        if (tok.Skip("("))
                                        {
                                            token = tok.Next();
                                            // Example: with Data[2] = {"A", "B"}, Code.GetData(2,
                                            // 2) becomes B. The set number defaults to 1, one
                                            // blank after the comma is skipped, a field number
                                            // past the list gives an empty string and an unknown
                                            // set adds nothing.
                                            if (token.Kind == TokenKind.Number)
                                            {
                                                int FieldNo = int.Parse(token.Value);
                                                int DataNo = 1;
                                                if (tok.Skip(","))
                                                {
                                                    token = tok.Next();
                                                    if (token.Kind == TokenKind.WhiteSpace)
                                                    {
                                                        token = tok.Next();
                                                    }
                                                    if (token.Kind == TokenKind.Number)
                                                    {
                                                        DataNo = int.Parse(token.Value);
                                                    }
                                                }
                                                tok.Skip(")");

                                                string[] Fields;
                                                if (Data.TryGetValue(DataNo, out Fields))
                                                {
                                                    sb.Append(FieldNo - 1 < Fields.Length ? Fields[FieldNo - 1] : "");
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        sb.Append(ToNavFunction(tok, token, true, Columns, IsTotal, IsFirst, IsLast));
                                    }
                                }
                                else
                                {
                                    sb.Append(token.Value);
                                }
                                break;
                            default:
                                sb.Append(ToNavFunction(tok, token, false, Columns, IsTotal, IsFirst, IsLast));
                                break;
                        }
                        break;
                }
            } while (token.Kind != TokenKind.EOF);

            // One outer pair is removed only when the expression had exactly one '(' and it wraps
            // the whole text: (A + B) becomes A + B, while (A) + (B) counts two and stays as it
            // is.
            if (Parentheses == 1 && sb[0] == '(' && sb[sb.Length - 1] == ')')
            {
                sb.Remove(0, 1);
                sb.Remove(sb.Length - 1, 1);
            }

            string Result = sb.ToString();
            // sb.Replace changes sb in place, so Result was taken first and keeps its spaces.
            string Compact = sb.Replace(" ", "").ToString();
            // A First, Last, Sum or Previous call whose text has no comma, '!' or '=' anywhere is
            // reduced to its argument: NavHelperFunction.Sum(Amount) becomes Amount, while
            // NavHelperFunction.Previous(A, "x") is kept.
            if (Compact.StartsWith("NavHelperFunction.First(") || Compact.StartsWith("NavHelperFunction.Last(") || Compact.StartsWith("NavHelperFunction.Sum(") || Compact.StartsWith("NavHelperFunction.Previous("))
            {
                int Open = Result.IndexOf("(");
                int Close = Result.IndexOf(")");
                int Comma = Result.IndexOf(",");
                int Bang = Result.IndexOf("!");
                int Equals = Result.IndexOf("=");
                if (Comma < 0 && Bang < 0 && Equals < 0)
                {
                    // Removes the first ')' and everything up to and including the first '('.
                    Result = Result.Remove(Close, 1).Remove(0, Open + 1);
                }
            }
            return Result;
        }

        /// <summary>
        /// Moves DataItemId to the latest data item among the current one and those of the used
        /// columns, judged by position in DataItems; it never moves to an earlier item. Example:
        /// the current id at position 0 and columns from positions 1 and 2 give
        /// DataItems[2].DataItemId. With no columns the id is left unchanged.
        /// </summary>
        public void ModifyDataItemId(Dictionary<string, ColumnFlags> Columns, ref string DataItemId)
        {
            if (Columns.Count > 0)
            {
                string dataItemId = DataItemId;
                // A local copy is needed because a ref parameter cannot be captured by a lambda; a
                // null or unknown id starts from -1.
                int Index = DataItemId != null ? DataItems.FindIndex(x => x.DataItemId == dataItemId) : -1;
                foreach (KeyValuePair<string, ColumnFlags> Item in Columns)
                {
                    if (Item.Value.Column.DataItemIndex > Index)
                    {
                        Index = Item.Value.Column.DataItemIndex;
                    }
                }

                if (Index != -1)
                {
                    DataItemId = DataItems[Index].DataItemId;
                }
            }
        }

        /// <summary>
        /// Returns the adjusted id instead of changing the caller's variable.
        /// </summary>
        public string DataItemId(Dictionary<string, ColumnFlags> Columns, string DataItemId)
        {
            ModifyDataItemId(Columns, ref DataItemId);
            return DataItemId;
        }

        /// <summary>
        /// Replaces each ReportItems!Name.Value with the named control's raw Value, or its Hidden
        /// when it has no Value, and '' for unknown names. The regex is applied again after each
        /// replacement, so references inside inlined text are expanded too.
        /// </summary>
        private void ReplaceReportItem(ref string RdlcExpr)
        {
            if (RdlcExpr == null)
            {
                return;
            }

            Match m;
            while ((m = ReportItemsRegex.Match(RdlcExpr)).Success)
            {
                Control Ctrl;
                string Replacement = ReportItems.TryGetValue(m.Groups["Name"].Value, out Ctrl) ? Ctrl.Value ?? Ctrl.Hidden : "''";
                RdlcExpr = RdlcExpr.Remove(m.Index, m.Length).Insert(m.Index, Replacement);
            }
        }

        /// <summary>
        /// The margin and size properties read the first page of the first report section, so they
        /// need at least one ReportSections entry holding one ReportSection; List indexing throws
        /// otherwise.
        /// </summary>
        public bool HasTopMargin
        {
            get { return Report.ReportSections[0].ReportSection[0].Page.TopMargin != null; }
        }

        /// <summary>
        /// Returns whole hundredths of a millimetre: TopMargin "2cm" gives "2000". Control.WriteXml
        /// parses these strings again and divides by ten.
        /// </summary>
        public string TopMargin
        {
            get { return ((int)(ParseFloat(Report.ReportSections[0].ReportSection[0].Page.TopMargin) * 10)).ToString(); }
        }

        public bool HasBottomMargin
        {
            get { return Report.ReportSections[0].ReportSection[0].Page.BottomMargin != null; }
        }

        public string BottomMargin
        {
            get { return ((int)(ParseFloat(Report.ReportSections[0].ReportSection[0].Page.BottomMargin) * 10)).ToString(); }
        }

        public bool HasLeftMargin
        {
            get { return Report.ReportSections[0].ReportSection[0].Page.LeftMargin != null; }
        }

        public string LeftMargin
        {
            get { return ((int)(ParseFloat(Report.ReportSections[0].ReportSection[0].Page.LeftMargin) * 10)).ToString(); }
        }

        public bool HasRightMargin
        {
            get { return Report.ReportSections[0].ReportSection[0].Page.RightMargin != null; }
        }

        public string RightMargin
        {
            get { return ((int)(ParseFloat(Report.ReportSections[0].ReportSection[0].Page.RightMargin) * 10)).ToString(); }
        }

        public bool HasPageHeight
        {
            get { return Report.ReportSections[0].ReportSection[0].Page.PageHeight != null; }
        }

        public string PageHeight
        {
            get { return ((int)(ParseFloat(Report.ReportSections[0].ReportSection[0].Page.PageHeight) * 10)).ToString(); }
        }

        public bool HasPageWidth
        {
            get { return Report.ReportSections[0].ReportSection[0].Page.PageWidth != null; }
        }

        /// <summary>
        /// Example: PageWidth "21cm" gives "21000".
        /// </summary>
        public string PageWidth
        {
            get { return ((int)(ParseFloat(Report.ReportSections[0].ReportSection[0].Page.PageWidth) * 10)).ToString(); }
        }

        /// <summary>
        /// Only the first call's fileName is used; later calls return at once.
        /// </summary>
        private static void BuildHints(string fileName = null)
        {
            if (conversionHelper == null)
            {
                conversionHelper = new ConversionHelper(fileName);
            }
               
        }


        static bool First = true;

        /// <summary>
        /// Case-insensitive; the named group captures the control name between ReportItems! and
        /// Value.
        /// </summary>
        static System.Text.RegularExpressions.Regex ReportItemsRegex = new System.Text.RegularExpressions.Regex(@"ReportItems!(?'Name'\w+).Value", System.Text.RegularExpressions.RegexOptions.IgnoreCase | 
                  System.Text.RegularExpressions.RegexOptions.Compiled | 
                  System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);

        /// <summary>
        /// Marker type: a field of this type tells SetMembers to treat the element of the same name
        /// as a wrapper and to apply its children to the enclosing object. Such fields are never
        /// assigned.
        /// </summary>
        public class SkipLevel
        {

        }

        
        /// <summary>
        /// Style holds the raw border style text; the lower-case style property reports "None" as
        /// null, so only drawn borders count as present.
        /// </summary>
        public class BorderItem
        {
            public string Style;

            public string style
            {
                get
                {
                    return Style == "None" ? null : Style;
                }
            }
        }

        /// <summary>
        /// Common base for text boxes, images and lines. SetMembers fills the fields from elements
        /// of the same name, so field names must match element names exactly, including case. Box
        /// holds position and size in tenths of a millimetre; PrepareControls sets it and the
        /// tablix assignment later shifts its Y.
        /// </summary>
        public class Control
        { 
            public string Height;
            public string Top;
            public string Left;
            public string Width;
            public string Visibility;
            public string CanGrow;
            public string Hidden;
            public string Value;
            public string DataElementOutput;
            public string VerticalAlign;
            public string TextAlign;
            public string PaddingLeft;
            public string PaddingRight;
            public string Color;
            public string TextDecoration;
            public string PaddingTop;
            public string PaddingBottom;
            public string BackgroundColor;
            public string Name;
            public string Type;
            public string FontSize;
            public string FontFamily;
            public string FontWeight;
            public RectangleF Box;

            /// <summary>
            /// Alias for Value, the expression text with its leading '=' already removed by
            /// SetMember.
            /// </summary>
            public string Expr
            {
                get
                {
                    return Value;
                }
            }

            /// <summary>
            /// Type becomes the suffix of the written ControlType, so TextBox gives AlveZaTextBox.
            /// </summary>
            public Control(string Type)
            {
                this.Type = Type;
            }

            public BorderItem Border = new BorderItem();

            /// <summary>
            /// A "#RRGGBB" colour is parsed as hex and passed to ColorHelper with 255 as the second
            /// argument; a '#' value of another length or with bad digits becomes White, and names
            /// such as Red pass through unchanged.
            /// </summary>
            private string ParseColor(string Value)
            {
               if (Value.StartsWith("#"))
               {
                    uint argb = 0;
                    if (Value.Length != 7 || !UInt32.TryParse(Value.Substring(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out argb)) return "White";

                    return ColorHelper.GetArgbString(ColorHelper.GetColor(argb, 255));
               }
                else
                {
                    return Value;
                }
            }
            /// <summary>
            /// For an IIF colour it returns the colours of the last and the second-to-last
            /// comma-separated parts, in that order, and writes nothing: =IIF(X, "Red", "Blue")
            /// gives {Blue, Red}. A fixed colour is written at once as attribute Name, and null is
            /// returned.
            /// </summary>
            private string[] FormatColor(RDLC Rdlc, XmlWriter x, string Name, string Value)
            {
                if (Value.ToUpper().StartsWith("=IIF"))
                {
                    var Parts = Value.Split(',');
                    var True = ParseColor(Parts[Parts.Length -1].Trim(' ','"', ')'));
                    var False = ParseColor(Parts[Parts.Length-2].Trim(' ', '"'));
                    return new string[] { True, False };
                }
                else
                {
                    x.WriteAttributeString(Name, ParseColor( Value.Trim('=', '"')));
                }

                return null;
            }
            /// <summary>
            /// Cache of the converted Value, filled by DataSetFieldName.
            /// </summary>
            string _DataSetFieldName;
            internal string TablixName;

            /// <summary>
            /// Only a call that yields a non-null result converts the expression and records its
            /// columns; later calls return the cached text and leave the given Columns untouched. A
            /// null result, as for IsNothing, is not cached, and a control with no Value gives an
            /// empty string.
            /// </summary>
            public string DataSetFieldName(RDLC Rdlc, Dictionary<string, ColumnFlags> Columns)
            {
                if (Expr != null)
                {
                    if (_DataSetFieldName == null)
                    {
                        _DataSetFieldName = Rdlc.Expr(Expr, Columns);
                    }
                    return _DataSetFieldName;          
                }
                else
                {
                    return "";
                }           
            }
            /// <summary>
            /// Appends to a comma list: null plus Top gives Top, then Bottom gives Top,Bottom; a
            /// null Border is skipped.
            /// </summary>
            private void AddBorder(ref string Borders, string Border)
            {
                if (Border != null)
                {
                    Borders = (Borders == null ? "" : Borders + ",") + Border;
                }
            }

            public BorderItem TopBorder = new BorderItem();
            public BorderItem BottomBorder = new BorderItem();
            public BorderItem LeftBorder = new BorderItem();
            public BorderItem RightBorder = new BorderItem();


            /// <summary>
            /// Writes one control element named Item plus CtrlNo. With Weight null it is a
            /// free-standing control with location and size; with Weight set it is a table cell
            /// sized by its share of the table width. FontWeight, FontSize, FontFamily, the side
            /// borders and Box may be changed while writing, so a second call does not see the
            /// original values.
            /// </summary>
            internal bool WriteXml(RDLC Rdlc, XmlWriter x, int CtrlNo, float SectionHeight, Dictionary<string, ColumnFlags> SectionColumns, string Weight = null, string SectionType = null)
            {
                // Computed first because both the Visible and the ShowOutput attributes depend on
                // it.
                string Visible = RDLC.Visible(Rdlc, Hidden, SectionColumns);

                x.WriteStartElement(string.Format("Item{0}", CtrlNo));
                x.WriteAttributeString("Name", Name);
                x.WriteAttributeString("Dpi", "254");
                if (Visible == "false") x.WriteAttributeString("Visible", "false");

                if (FontWeight != null)
                {
                    // A computed weight becomes a print-time script that assigns the font style,
                    // with Normal renamed Regular; clearing FontWeight keeps it out of the fixed
                    // Font attribute.
                    if (FontWeight.StartsWith("="))
                    {
                        string code = "CurrControl.Font.Style = " + Rdlc.Expr( FontWeight.Replace("\"Normal\"","\"Regular\""), SectionColumns);
                        x.WriteAttributeString("OnPrintScript", code);
                        FontWeight = null;
                    }
                    else
                    {
                        // A fixed weight is mapped to font style names: SemiBold becomes Bold and
                        // Normal becomes Regular.
                        FontWeight = FontWeight.Replace("Semi", "").Replace("Normal", "Regular");
                    }
                }

                // A Font attribute is written only when something differs from the default:
                // FontSize 9pt with weight Bold gives "Arial, 9pt, style=Bold", the missing parts
                // defaulting to Arial and 7pt.
                if ((FontSize != null && FontSize != "7pt") || FontFamily != null || FontWeight != null)
                {
                    if (FontSize == null) FontSize = "7pt";
                    if (FontFamily == null) FontFamily = "Arial";

                    x.WriteAttributeString("Font", FontFamily + ", " + FontSize + (FontWeight == null ? "" : ", style=" + FontWeight));
                }

                string Borders = null;

                // A general border with no side-specific style becomes All; otherwise sides
                // without a style of their own take the general style and are listed one by one.
                if (Border.style != null)
                {
                    if (TopBorder.style == null && BottomBorder.style == null && RightBorder.style == null && LeftBorder.style == null)
                    {
                        AddBorder(ref Borders, "All");
                    }
                    else
                    {
                        if (TopBorder.style == null )
                        {
                            TopBorder.Style = Border.style;
                        }
                        if (BottomBorder.style == null)
                        {
                            BottomBorder.Style = Border.style;
                        }
                        if (RightBorder.Style == null)
                        {
                            RightBorder.Style = Border.style;
                        }
                        if (LeftBorder.Style == null)
                        {
                            LeftBorder.Style = Border.style;
                        }
                    }
                }

                AddBorder(ref Borders, TopBorder.style  == null ? null : "Top");
                AddBorder(ref Borders, BottomBorder.style == null ? null : "Bottom");
                AddBorder(ref Borders, RightBorder.style == null ? null : "Right");
                AddBorder(ref Borders, LeftBorder.style == null ? null  : "Left");

                if (Borders != null) 
                {
                    x.WriteAttributeString("Borders", Borders);
                    x.WriteAttributeString("BorderWidth", "1");
                }

                // CanGrow is written only for free-standing controls, not for table cells.
                if (CanGrow != null && Weight == null) 
                {
                    x.WriteAttributeString("CanGrow", "true");
                }

                // ShowOutput carries the show condition unless it is missing or literally true; a
                // control hidden outright gets both Visible false and ShowOutput false.
                if (Visible != "true" && Visible != null)
                {
                    x.WriteAttributeString("ShowOutput", Visible);
                }

                if (TextAlign != null)
                {
                    x.WriteAttributeString("HorzAlign", TextAlign);
                }

                if (VerticalAlign != null && VerticalAlign != "Middle")
                {
                    x.WriteAttributeString("VertAlign", VerticalAlign);
                }

                // Fixed colours are written here as ForeColor and BackColor; only IIF colours come
                // back as pairs.
                string[] Color = this.Color != null ? FormatColor(Rdlc, x, "ForeColor", this.Color) : null;
                string[] BackgroundColor = this.BackgroundColor != null ? FormatColor(Rdlc, x, "BackColor", this.BackgroundColor) : null;

                // Colour pairs are pooled in Rdlc.Styles: the joined first entries and the joined
                // second entries are each looked up or appended, and the style names are their
                // 1-based positions. With only a background IIF giving {Blue, Red}, the strings
                // are ",Blue" for EvenStyleName and ",Red" for OddStyleName.
                if (Color != null || BackgroundColor != null)
                {
                    var odd = (Color != null ? Color[0] : null) + "," + (BackgroundColor != null ? BackgroundColor[0] : null);
                    var even = (Color != null ? Color[1] : null) + "," + (BackgroundColor != null ? BackgroundColor[1] : null);

                    int i = Rdlc.Styles.IndexOf(odd);
                    if (i < 0)
                    {
                        i = Rdlc.Styles.Count;
                        Rdlc.Styles.Add(odd);
                    }

                    x.WriteAttributeString("EvenStyleName", string.Format("Style{0}", i + 1));

                    int j = Rdlc.Styles.IndexOf(even);
                    if (j < 0)
                    {
                        j = Rdlc.Styles.Count;
                        Rdlc.Styles.Add(even);
                    }

                    x.WriteAttributeString("OddStyleName", string.Format("Style{0}", j + 1));
                }

                if (PaddingLeft != null || PaddingRight != null || PaddingTop != null || PaddingBottom != null)
                {
                    // Padding lists left, right, top and bottom in whole points, then 254; a
                    // missing side converts to 0. PaddingLeft 2pt and PaddingTop 1cm give
                    // "2,0,28,0,254".
                    string Padding = string.Format("{0},{1},{2},{3},254", ConvertToPt(PaddingLeft), ConvertToPt(PaddingRight), ConvertToPt(PaddingTop), ConvertToPt(PaddingBottom));
                    x.WriteAttributeString("Padding", Padding);
                }

                // Expressions that start with =Code.BlankZero( also set the BlankZero flag on the
                // control.
                if (Expr != null && Expr.StartsWith("=Code.BlankZero("))
                {
                    x.WriteAttributeString("BlankZero", "true");
                }
     

                string DataSetFieldName = this.DataSetFieldName(Rdlc, SectionColumns);
                if (DataSetFieldName != "")
                {
                    x.WriteAttributeString("DataSetFieldName", DataSetFieldName);
                }

                // Embedded images are found by name: SetMember stored a plain Value as a quoted
                // literal, so the quotes are trimmed before comparing with EmbeddedImageItem.Name.
                // The image text goes into the Image attribute and the control type becomes Image.
                ImageItem i2 = this as ImageItem;
                if (i2 != null && i2.Source == "Embedded")
                {
                    //image
                    var img = Rdlc.Report.EmbeddedImages.Find(e => e.Name == Value.Trim('"'));
                    if (img != null && img.ImageData != null)
                    {

                        x.WriteAttributeString("Image", img.ImageData);
                        Type = "Image";

                        // Images whose Hidden mentions IsNothing always zoom; otherwise AutoSize
                        // stays AutoSize, Fit becomes Squeeze and anything else, including
                        // FitProportional, becomes ZoomImage.
                        if (Hidden != null && Hidden.Contains("IsNothing"))
                        {
                            x.WriteAttributeString("Sizing", "ZoomImage");
                        }
                        else
                        {
                            switch (i2.Sizing)
                            {
                                case "AutoSize":
                                    x.WriteAttributeString("Sizing", "AutoSize");
                                    break;
                                case "Fit":
                                    x.WriteAttributeString("Sizing", "Squeeze");
                                    break;
                                default:
                                case "FitProportional":
                                    x.WriteAttributeString("Sizing", "ZoomImage");
                                    break;
                            }
                        }
                    }
                }

                if (Weight == null)
                {
                    x.WriteAttributeString("ControlType", "AlveZa" + this.Type);
                    x.WriteAttributeString("LocationFloat", string.Format("{0},{1}", FormatFloat(Box.X), FormatFloat(Box.Y)));

                    // A zero width stretches to the right margin: PageWidth "21000" and margins of
                    // "1000" give 2100 - 100 - 100, so a control at X 50 gets width 1850.
                    if (Box.Width == 0)
                    {
                        Box.Width = ParseFloat(Rdlc.PageWidth)/10 - ParseFloat(Rdlc.LeftMargin) / 10 - ParseFloat(Rdlc.RightMargin) / 10 - Box.X;
                    }

                    // A zero height fills the rest of the section below the control's Y.
                    if (Box.Height == 0)
                    {
                        Box.Height = SectionHeight - Box.Y;
                    }
                    x.WriteAttributeString("SizeF", string.Format("{0},{1}", FormatFloat(Box.Width), FormatFloat(Box.Height)));                 
                }
                else
                {
                    // Table cells take their relative width as Weight and are multi-line in Header
                    // sections.
                    if (SectionType == "Header")
                        x.WriteAttributeString("MultiLine", "true");

                    x.WriteAttributeString("ControlType", "XRTableCell");
                    x.WriteAttributeString("Weight", Weight);
                }

                x.WriteEndElement();
                return true;
            }

        }

        /// <summary>
        /// The SkipLevel fields flatten Paragraphs, Paragraph, TextRuns, TextRun, Style and
        /// Visibility, so Value, font, colour and Hidden from inside a text box land directly on
        /// this control.
        /// </summary>
        public class TextboxItem : Control
        {
            public TextboxItem() : base("TextBox")
            {

            }

            SkipLevel Paragraph;
            SkipLevel Paragraphs;
            SkipLevel TextRuns;
            SkipLevel TextRun;
            SkipLevel Style;
            SkipLevel Visibility;
        }

        /// <summary>
        /// Same flattening as TextboxItem; Source and Sizing decide how WriteXml embeds the
        /// picture.
        /// </summary>
        public class ImageItem : Control
        {
            public ImageItem() : base("PictureBox")
            {
                
            }
            SkipLevel Paragraph;
            SkipLevel Paragraphs;
            SkipLevel TextRuns;
            SkipLevel TextRun;
            SkipLevel Style;
            SkipLevel Visibility;

            public string Sizing;
            public string Source;
        }

        /// <summary>
        /// Written with ControlType AlveZaShape and the same flattening as TextboxItem.
        /// </summary>
        public class LineItem : Control
        {
            public LineItem() : base("Shape")
            {

            }
            SkipLevel Paragraph;
            SkipLevel Paragraphs;
            SkipLevel TextRuns;
            SkipLevel TextRun;
            SkipLevel Style;
            SkipLevel Visibility;
        }

        /// <summary>
        /// Container whose child report items PrepareControls offsets by its Left and Top;
        /// AddTablixSections uses Bottom minus Top as the height of its children's sections.
        /// </summary>
        public class RectangleItem
        {
            public string Left;
            public string Right;
            public string Top;
            public string Bottom;
            public List<ReportItemsItem> ReportItems = new List<ReportItemsItem>();
        }

        /// <summary>
        /// A cell acts as its own text box: the repeated private SkipLevel fields, which GetField
        /// cannot see on the base class, plus CellContents, Textbox, Image, Line and Rectangle
        /// flatten the cell's content onto the cell. Nested tablixes and report items go into the
        /// two lists.
        /// </summary>
        public class TablixCellItem : TextboxItem
        {

            SkipLevel Paragraph;
            SkipLevel Paragraphs;
            SkipLevel TextRuns;
            SkipLevel TextRun;
            SkipLevel Style;
            SkipLevel Visibility;
            SkipLevel Textbox;
            SkipLevel Image;
            SkipLevel Line;
            SkipLevel Rectangle;

            SkipLevel CellContents;
            /// <summary>
            /// Number of table columns this cell covers, kept as text and parsed by
            /// TablixItem.WriteXml.
            /// </summary>
            public string ColSpan;

            public List<TablixItem> Tablix = new List<TablixItem>();

            public List<ReportItemsItem> ReportItems = new List<ReportItemsItem>();
        }

        public class TablixCellsItem
        {
            public List<TablixCellItem> TablixCell = new List<TablixCellItem>();
        }

        public class TablixRowItem
        {
            public string Height;
            /// <summary>
            /// A row is a caption row when more than two of its cells show fields whose names end
            /// in Caption: three such cells give true, two give false. Calling it also records the
            /// cells' columns in Columns through DataSetFieldName.
            /// </summary>
            public bool CaptionRow(RDLC Rdlc, Dictionary<string, ColumnFlags> Columns)
            {
                int CaptionCounter = 0;
                foreach (TablixCellItem TablixCell in TablixCells.TablixCell)
                {
                    string DataSetFieldName = TablixCell.DataSetFieldName(Rdlc, Columns);
                    if (DataSetFieldName != null && DataSetFieldName.EndsWith("Caption"))
                    {
                        CaptionCounter++;
                    }
                }
                return CaptionCounter > 2;
            }
            public TablixCellsItem TablixCells = new TablixCellsItem();
        }

        public class TablixRowsItem
        {
            public List<TablixRowItem> TablixRow = new List<TablixRowItem>();
        }

        public class TablixColumnItem
        {
            public string Width;
        }

        public class TablixColumnsItem
        {
            public List<TablixColumnItem> TablixColumn = new List<TablixColumnItem>();
        }

        /// <summary>
        /// Each GroupExpressions element becomes one item; repeated GroupExpression children within
        /// it are joined with + by SetMember.
        /// </summary>
        public class GroupExpressionsItem
        {
            public string GroupExpression;
        }
        public class TablixMembersItem
        {
            public List<TablixMemberItem> TablixMember = new List<TablixMemberItem>();
        }
        /// <summary>
        /// PageBreak is flattened, so its BreakLocation lands here; AddSection treats any
        /// BreakLocation as a new page.
        /// </summary>
        public class GroupItem
        {
            public SkipLevel PageBreak;
            public string BreakLocation;
            public List<GroupExpressionsItem> GroupExpressions = new List<GroupExpressionsItem>();
            public string Name;
        }

        public class SortExpressionItem
        {
            public string Value;
        }

        /// <summary>
        /// CellContents is flattened, so the header's Textbox element fills the Textbox object.
        /// </summary>
        public class TablixHeaderItem
        {
            public string Size;
            public SkipLevel CellContents;
            public TextboxItem Textbox = new TextboxItem();
        }
        /// <summary>
        /// One node of the row hierarchy. PageBreak and Visibility are flattened, so BreakLocation
        /// and Hidden land here; Parent is set when the member is placed in the flattened row
        /// array.
        /// </summary>
        public class TablixMemberItem
        {
            public SkipLevel PageBreak;
            public string BreakLocation;
            public string KeepWithGroup;
            public string RepeatOnNewPage;
            public string KeepTogether;
            public string ResetPageNumber;
            public SkipLevel Visibility;
            public string Hidden;
            public string DataElementOutput;
            public TablixMembersItem Parent;
            public TablixMembersItem TablixMembers = new TablixMembersItem();
            public GroupItem Group = new GroupItem();
            public List<SortExpressionItem> SortExpressions = new List<SortExpressionItem>();
            public TablixHeaderItem TablixHeader = new TablixHeaderItem();
        }

        public class TablixRowHierarchyItem
        {
            public TablixMembersItem TablixMembers = new TablixMembersItem();
        }

        /// <summary>
        /// FilterExpression is an expression field, so repeated ones in one Filter are joined with
        /// +.
        /// </summary>
        public class FilterItem
        {
            public string FilterExpression;
        }

        /// <summary>
        /// Tablix with TablixBody, Filters and Visibility flattened, so rows, columns, filters and
        /// Hidden are read straight into it. Controls holds loose items placed inside or before it
        /// by ReportItemsItem.AddTablixSections; generated tablixes that have only Controls and no
        /// rows carry text boxes on their own.
        /// </summary>
        public class TablixItem
        {
            public SkipLevel TablixBody;
            public SkipLevel Filters;
            public SkipLevel Visibility;
            public string Name;
            public string Left;
            public string Top;
            public string Hidden;
            public string Width;
            public string Height;

            public TablixRowHierarchyItem TablixRowHierarchy = new TablixRowHierarchyItem();
            public List<FilterItem> Filter = new List<FilterItem>();
            public TablixRowsItem TablixRows = new TablixRowsItem();
            public TablixColumnsItem TablixColumns = new TablixColumnsItem();
            public List<Control> Controls = new List<Control>();

            RectangleF _Box = RectangleF.Empty;

            /// <summary>
            /// Built lazily from Left, Top, Width and Height in tenths of a millimetre; missing
            /// values count as 0, and while the height is 0 it is rebuilt on every read.
            /// </summary>
            public RectangleF Box
            {
                get
                {
                    if (_Box.Height == 0)
                    {
                        _Box = new RectangleF(ParseFloat(Left), ParseFloat(Top), ParseFloat(Width), ParseFloat(Height));
                    }
                    return _Box;
                }
            }

            /// <summary>
            /// Walks the row hierarchy depth-first and writes each leaf member into Dst in row
            /// order, one per tablix row. A leaf takes the group name and expressions of its direct
            /// parent, that parent's non-empty sort expressions and, when it has none of its own,
            /// the parent's DataElementOutput. Dst must have room for every leaf; Index is the next
            /// free slot.
            /// </summary>
            private void SetTablixMemberItemArray(TablixMemberItem[] Dst, ref int Index, TablixMembersItem Item, GroupItem Group = null, List<SortExpressionItem> SortExpressions = null, string DataElementOutput = null)
            {
                foreach (TablixMemberItem Member in Item.TablixMember)
                {
                    if (Member.TablixMembers.TablixMember.Count == 0)
                    {
                        Dst[Index] = Member;
                        Dst[Index].Parent = Item;
                        if (Group != null)
                        {
                            Dst[Index].Group.GroupExpressions = Group.GroupExpressions;
                            Dst[Index].Group.Name = Group.Name;
                        }
                        if (SortExpressions != null && SortExpressions.Count > 0)
                        {
                            Dst[Index].SortExpressions = SortExpressions;
                        }
                        if (DataElementOutput != null && Dst[Index].DataElementOutput == null)
                        {
                            Dst[Index].DataElementOutput = DataElementOutput;
                        }
                        Index++;
                    }
                    else
                    {
                        SetTablixMemberItemArray(Dst, ref Index, Member.TablixMembers, Member.Group, Member.SortExpressions, Member.DataElementOutput);
                    }
                }
            }

            /// <summary>
            /// Returns exactly NoOfRows members: the leaves of the hierarchy, then new empty
            /// members for any remaining rows.
            /// </summary>
            public TablixMemberItem[] TablixMemberItemArray(int NoOfRows)
            {
                TablixMemberItem[] Members = new TablixMemberItem[NoOfRows];
                int Index = 0;
                SetTablixMemberItemArray(Members, ref Index, TablixRowHierarchy.TablixMembers);

                while (Index < NoOfRows)
                {
                    Members[Index++] = new TablixMemberItem();
                }

                // A member kept with the group after it copies the DataElementOutput of its next
                // sibling; scanning bottom-up lets a chain of such members pass the value upward.
                // The next loop does the same top-down for KeepWithGroup Before using the previous
                // sibling. Members already marked Output are left alone.
                for (int i = Members.Length - 2; i >= 0; i--)
                {
                    if (Members[i].KeepWithGroup == "After" && Members[i].DataElementOutput != "Output" && Members[i].Parent != null)
                    {
                        List<TablixMemberItem> Siblings = Members[i].Parent.TablixMember;
                        for (int j = 0; j < Siblings.Count - 1; j++)
                        {
                            if (Siblings[j] == Members[i])
                            {
                                Members[i].DataElementOutput = Siblings[j + 1].DataElementOutput;
                            }
                        }
                    }
                }

                for (int i = 0; i < Members.Length; i++)
                {
                    if (Members[i].KeepWithGroup == "Before" && Members[i].DataElementOutput != "Output" && Members[i].Parent != null)
                    {
                        List<TablixMemberItem> Siblings = Members[i].Parent.TablixMember;
                        for (int j = Siblings.Count - 1; j > 0; j--)
                        {
                            if (Siblings[j] == Members[i])
                            {
                                Members[i].DataElementOutput = Siblings[j - 1].DataElementOutput;
                            }
                        }
                    }
                }

                return Members;
            }

            /// <summary>
            /// Writes one band holding a table built from Rows. Column widths and row heights are
            /// summed in tenths of a millimetre; a row's Weight is its share of the total height
            /// and a cell's Weight its share of the total width. Returns null when every row is
            /// empty, there are no loose controls and no page number reset; SectionNo advances
            /// either way.
            /// </summary>
            public RDLSection WriteXml(RDLC Rdlc, string TablixName, string DataItemId, string SectionType, int fromrow, List<TablixRowItem> Rows, string ShowOutput, bool PrintMaxOncePerPage, bool KeepWithNext, bool ResetPageNumber, bool NewPage, List<string> GroupExpressions, Dictionary<string, ColumnFlags> Columns, List<Control> Controls)
            {
                float TableWidth = 0;
                float TableHeight = 0;
                int ColumnNo = 0;
                float[] ColumnWidths = new float[TablixColumns.TablixColumn.Count];

                foreach (TablixColumnItem TablixColumn in TablixColumns.TablixColumn)
                {
                    ColumnWidths[ColumnNo] = ParseFloat(TablixColumn.Width);
                    TableWidth += ColumnWidths[ColumnNo];
                    ColumnNo++;
                }

                // Caption rows are set to 1.1cm before summing, which also changes the row object
                // itself.
                foreach (TablixRowItem Row in Rows)
                {
                    if (Row.CaptionRow(Rdlc, Columns))
                    {
                        Row.Height = "1.1cm";
                    }
                    TableHeight += ParseFloat(Row.Height);
                }

                MemoryStream ms = new MemoryStream();
                XmlWriter x = CreateXmlWriter(ms);
                // The band and its table share the current SectionNo, for example Body4 holding
                // Table4.
                string SectionName = string.Format("{0}{1}", SectionType, Rdlc.SectionNo);

                x.WriteStartElement("Item1");
                x.WriteAttributeString("ControlType", "AlveZa" + SectionType + "Band");
                if (ShowOutput != null)
                {
                    x.WriteAttributeString("ShowOutput", ShowOutput);
                }
                x.WriteAttributeString("Dpi", "254");
                x.WriteAttributeString("HeightF", FormatFloat(TableHeight));
                x.WriteAttributeString("Name", SectionName);
                if (PrintMaxOncePerPage)
                {
                    x.WriteAttributeString("PrintMaxOncePerPage", "true");
                }
                if (!KeepWithNext)
                {
                    x.WriteAttributeString("KeepWithNext", "false");
                }
                x.WriteAttributeString("Signature", "FromRDLC");
                x.WriteStartElement("Controls");

                if (Controls != null)
                {
                    // Loose controls are numbered from 2 because the table itself is Item1 in the
                    // same Controls element.
                    int CtrlNo = 2;
                    foreach (Control Ctrl in Controls)
                    {
                        Ctrl.WriteXml(Rdlc, x, CtrlNo++, TableHeight, Columns, null, SectionType);
                    }
                }

                x.WriteStartElement("Item1");
                x.WriteAttributeString("ControlType", "XRTable");
                x.WriteAttributeString("Name", string.Format("Table{0}", Rdlc.SectionNo));
                x.WriteAttributeString("Dpi", "254");
                // The table sits at the tablix's Left and at the top of the band.
                x.WriteAttributeString("LocationFloat", string.Format("{0},0", RDLC.Convert(Left)));
                x.WriteAttributeString("SizeF", string.Format("{0},{1}", FormatFloat(TableWidth), FormatFloat(TableHeight)));
                x.WriteStartElement("Rows");

                int RowNo = 0;
                bool Empty = true;
                foreach (TablixRowItem Row in Rows)
                {
                    x.WriteStartElement(string.Format("Item{0}", RowNo + 1));
                    string RowName = string.Format("Table{0}Row{1}", Rdlc.SectionNo, RowNo + 1);
                    x.WriteAttributeString("Name", RowName);
                    x.WriteAttributeString("ControlType", "XRTableRow");
                    x.WriteAttributeString("Weight", FormatFloat(ParseFloat(Row.Height) / TableHeight));
                    x.WriteStartElement("Cells");

                    bool EmptyRow = true;
                    foreach (TablixCellItem Cell in Row.TablixCells.TablixCell)
                    {
                        string FieldName = Cell.DataSetFieldName(Rdlc, Columns);
                        // A cell counts as content when it is hidden outright, shows a field or
                        // has any border; a row without such a cell is still written, with an
                        // empty Cells element.
                        if (!(RDLC.Visible(Rdlc, Cell.Hidden, Columns) != "false" && string.IsNullOrEmpty(FieldName) && Cell.Border.style == null && Cell.BottomBorder.style == null && Cell.TopBorder.style == null && Cell.LeftBorder.style == null && Cell.RightBorder.style == null))
                        {
                            EmptyRow = false;
                            Empty = false;
                        }
                    }

                    if (!EmptyRow)
                    {
                        // Spanned columns give their width to the spanning cell and drop to 0:
                        // widths {200, 300, 400} with ColSpan 2 on the first cell become {500, 0,
                        // 400}, so the cells get weights 500/900 and 400/900 and the second cell
                        // is skipped. One cell is read per column, so each row needs at least as
                        // many cells as columns.
                        float[] CellWidths = new float[ColumnWidths.Length];
                        ColumnWidths.CopyTo(CellWidths, 0);
                        for (int i = 0; i < ColumnWidths.Length; i++)
                        {
                            if (Row.TablixCells.TablixCell[i].ColSpan != null)
                            {
                                int ColSpan = int.Parse(Row.TablixCells.TablixCell[i].ColSpan);
                                for (int j = i + 1; j < i + ColSpan; j++)
                                {
                                    CellWidths[i] += CellWidths[j];
                                    CellWidths[j] = 0;
                                }
                            }
                        }

                        int CellNo = 1;
                        ColumnNo = 0;
                        foreach (TablixCellItem Cell in Row.TablixCells.TablixCell)
                        {
                            if (CellWidths[ColumnNo] != 0)
                            {
                                // Unnamed cells get names such as Table4Row2Control1.
                                if (Cell.Name == null)
                                {
                                    Cell.Name = string.Format("{0}Control{1}", RowName, CellNo);
                                }
                                Cell.WriteXml(Rdlc, x, CellNo++, TableHeight, Columns, FormatFloat(CellWidths[ColumnNo] / TableWidth), SectionType);
                            }
                            ColumnNo++;
                        }
                    }

                    x.WriteEndElement();
                    x.WriteEndElement();
                    RowNo++;
                }

                x.WriteEndElement();
                x.WriteEndElement();
                x.WriteEndElement();
                x.WriteEndElement();

                string Xml = XmlWriterToString(x, ms);
                Rdlc.SectionNo++;

                // Kept when the page number resets, any row has content, or loose controls were
                // written.
                if (ResetPageNumber || !Empty || (Controls != null && Controls.Count != 0))
                {
                    return new RDLSection(SectionType, SectionName, Columns, Xml, DataItemId, TablixName, ShowOutput, NewPage, GroupExpressions, ResetPageNumber);
                }
                return null;
            }

            /// <summary>
            /// Builds the section for one run of rows starting at FromRow. Group expressions of the
            /// run's members are converted only to record their columns, which with the member and
            /// tablix visibility settle the data item and ShowOutput. With no members at all, the
            /// loose controls become a Body text box section. The section is kept unless it is
            /// hidden outright and uses no columns.
            /// </summary>
            public string AddSection(RDLC Rdlc, List<TablixRowItem> Rows, List<RDLSection> Sections, TablixMemberItem[] TablixMemberArray, int FromRow, string TablixName, string DataItemId, string SectionType, float SectionHeight = 0)
            {
                Dictionary<string, ColumnFlags> Columns = new Dictionary<string, ColumnFlags>();
                RDLSection Section = null;

                if (TablixMemberArray.Length != 0)
                {
                    bool NewPage = false;
                    for (int i = FromRow; i < Rows.Count + FromRow; i++)
                    {
                        // The run starts a new page when the member at FromRow, or its group, has
                        // a BreakLocation.
                        if (TablixMemberArray[FromRow].BreakLocation != null || TablixMemberArray[FromRow].Group.BreakLocation != null)
                        {
                            NewPage = true;
                        }
                        // The converted text is discarded; only the columns recorded in Columns
                        // matter here.
                        foreach (GroupExpressionsItem GroupExpression in TablixMemberArray[i].Group.GroupExpressions)
                        {
                            Rdlc.Expr(GroupExpression.GroupExpression, Columns);
                        }
                    }

                    string MemberVisible = RDLC.Visible(Rdlc, TablixMemberArray[FromRow].Hidden, Columns);
                    string TablixVisible = RDLC.Visible(Rdlc, Hidden, Columns);
                    // Joins both conditions with &&: "!(A)" and "!(B)" give "!(A) && !(B)"; with
                    // one missing the other stands alone, and with both missing the empty string
                    // becomes null.
                    string ShowOutput = MemberVisible + (MemberVisible != null && TablixVisible != null ? " && " : null) + TablixVisible;
                    if (ShowOutput == string.Empty)
                    {
                        ShowOutput = null;
                    }

                    Rdlc.ModifyDataItemId(Columns, ref DataItemId);
                    List<string> GroupExpressions = new List<string>();
                    // RepeatOnNewPage true prints the band at most once per page, KeepTogether
                    // false turns KeepWithNext off, and loose controls go only into the section
                    // that starts at row 0.
                    Section = WriteXml(Rdlc, TablixName, DataItemId, SectionType, FromRow, Rows, ShowOutput,
                        TablixMemberArray[FromRow].RepeatOnNewPage?.ToLower() == "true",
                        TablixMemberArray[FromRow].KeepTogether?.ToLower() != "false",
                        TablixMemberArray[FromRow].ResetPageNumber?.ToLower() == "true",
                        NewPage, GroupExpressions, Columns, FromRow == 0 ? Controls : null);
                }
                else
                {
                    Section = Rdlc.GetTextBoxSection("Body", DataItemId, SectionHeight, Controls);
                }

                if (Section != null && (Section.ShowOutput != "false" || Section.Columns.Count > 0))
                {
                    Sections.Add(Section);
                }

                return SectionType;
            }

            /// <summary>
            /// Splits the tablix rows into runs of consecutive rows whose members agree on Hidden,
            /// Parent, KeepWithGroup, group name and DataElementOutput, and adds one section per
            /// run. Filter expressions only serve to move DataItemId to the data item they use.
            /// </summary>
            public void AddSections(RDLC Rdlc, List<RDLSection> Sections, string DataItemId)
            {
                TablixMemberItem[] Members = TablixMemberItemArray(TablixRows.TablixRow.Count);
                List<TablixRowItem> SectionRows = new List<TablixRowItem>();
                TablixRowItem[] Rows = TablixRows.TablixRow.ToArray();
                Dictionary<string, ColumnFlags> Columns = new Dictionary<string, ColumnFlags>();

                foreach (FilterItem FilterItem in Filter)
                {
                    // The converted filter text is discarded; only its columns count.
                    Rdlc.Expr(FilterItem.FilterExpression, Columns);
                }
                Rdlc.ModifyDataItemId(Columns, ref DataItemId);

                if (Rows.Length != 0)
                {
                    int FromRow = 0;
                    for (int i = 0; i < Rows.Length; i++)
                    {
                        if (Members[FromRow].Hidden != Members[i].Hidden ||
                            Members[FromRow].Parent != Members[i].Parent ||
                            Members[FromRow].KeepWithGroup != Members[i].KeepWithGroup ||
                            Members[FromRow].Group?.Name != Members[i].Group?.Name ||
                            Members[FromRow].DataElementOutput != Members[i].DataElementOutput)
                        {
                            // A run is a Header when it is kept with a group and not marked
                            // Output, or has no group name; otherwise Body. An ungrouped header
                            // row followed by a detail row in group Details gives a Header section
                            // and then a Body section.
                            string SectionType = (Members[FromRow].DataElementOutput != "Output" && Members[FromRow].KeepWithGroup != null) || Members[FromRow].Group?.Name == null ? "Header" : "Body";
                            AddSection(Rdlc, SectionRows, Sections, Members, FromRow, Name, DataItemId, SectionType, Box.Height);
                            SectionRows.Clear();
                            // The current row starts the next run; at i = 0 nothing differs, so no
                            // empty section is added first.
                            FromRow = i;
                        }
                        SectionRows.Add(Rows[i]);
                    }

                    // Adds the last run, or a section for loose controls alone.
                    if (SectionRows.Count > 0 || Controls != null && Controls.Count > 0)
                    {
                        string SectionType = (Members[FromRow].DataElementOutput != "Output" && Members[FromRow].KeepWithGroup != null) || Members[FromRow].Group?.Name == null ? "Header" : "Body";
                        AddSection(Rdlc, SectionRows, Sections, Members, FromRow, Name, DataItemId, SectionType, Box.Height);
                    }
                }
                else if (Controls != null && Controls.Count > 0)
                {
                    // A tablix with no rows but loose controls, such as a generated one, becomes a
                    // single Body section.
                    AddSection(Rdlc, SectionRows, Sections, Members, 0, Name, DataItemId, "Body", Box.Height);
                }
            }
        }

        /// <summary>
        /// Contents of one ReportItems element, one list per item kind.
        /// </summary>
        public class ReportItemsItem
        {
            public List<RectangleItem> Rectangle = new List<RectangleItem>();
            public List<TablixItem> Tablix = new List<TablixItem>();
            public List<TextboxItem> Textbox = new List<TextboxItem>();
            public List<ImageItem> Image = new List<ImageItem>();
            public List<LineItem> Line = new List<LineItem>();

            /// <summary>
            /// Collects text boxes, images and lines, in that order, and sets each Box from its own
            /// Left, Top, Width and Height plus the given offset, in tenths of a millimetre.
            /// Rectangles themselves are not included.
            /// </summary>
            public List<Control> PrepareControls(float Left = 0, float Top = 0)
            {
                List<Control> Controls = new List<Control>();
                Controls.AddRange(Textbox);
                Controls.AddRange(Image);
                Controls.AddRange(Line);

                foreach (Control Ctrl in Controls)
                {
                    Ctrl.Box.X = ParseFloat(Ctrl.Left) + Left;
                    Ctrl.Box.Y = ParseFloat(Ctrl.Top) + Top;
                    Ctrl.Box.Width = ParseFloat(Ctrl.Width);
                    Ctrl.Box.Height = ParseFloat(Ctrl.Height);
                }
                return Controls;
            }

            /// <summary>
            /// Adds this item's controls and those of report items inside its rectangles, offset by
            /// the rectangle's position. Rectangle children are collected with the first overload,
            /// so rectangles one level deeper are not descended.
            /// </summary>
            public List<Control> PrepareControls(List<Control> Controls, float Left = 0, float Top = 0)
            {
                Controls.AddRange(PrepareControls(Left, Top));
                foreach (RectangleItem Rect in Rectangle)
                {
                    foreach (ReportItemsItem Items in Rect.ReportItems)
                    {
                        Controls.AddRange(Items.PrepareControls(ParseFloat(Rect.Left) + Left, ParseFloat(Rect.Top) + Top));
                    }
                }
                return Controls;
            }

            /// <summary>
            /// A positive Offset moves controls up by that amount, making their positions relative
            /// to a band that starts Offset below the top.
            /// </summary>
            public RDLSection GetTextBoxSection(RDLC Rdlc, string SectionType, string DataItemId, float SectionHeight = 0, float Offset = 0)
            {
                List<Control> Controls = new List<Control>();
                PrepareControls(Controls, 0, -Offset);
                return Rdlc.GetTextBoxSection(SectionType, DataItemId, SectionHeight, Controls);
            }

            public void GetSections(RDLC Rdlc, List<RDLSection> Sections, string DefaultDataItemId, List<ReportItemsItem> ReportItems, float SectionHeight)
            {
                foreach (ReportItemsItem Items in ReportItems)
                {
                    foreach (RDLSection Section in Items.GetSections(Rdlc, DefaultDataItemId, SectionHeight))
                    {
                        Sections.Add(Section);
                    }
                }
            }

            /// <summary>
            /// Adds sections for rectangle contents first, each using the rectangle's height, then
            /// for each tablix in the given order its own sections followed by those of tablixes
            /// and report items inside its cells, each cell using its row's height.
            /// </summary>
            public void AddTablixSections(RDLC Rdlc, List<RDLSection> Sections, string DefaultDataItemId, TablixItem[] Tablix)
            {
                foreach (RectangleItem Rect in Rectangle)
                {
                    GetSections(Rdlc, Sections, DefaultDataItemId, Rect.ReportItems, ParseFloat(Rect.Bottom) - ParseFloat(Rect.Top));
                }

                foreach (TablixItem CurrTablix in Tablix)
                {
                    CurrTablix.AddSections(Rdlc, Sections, DefaultDataItemId);
                    foreach (TablixRowItem Row in CurrTablix.TablixRows.TablixRow)
                    {
                        foreach (TablixCellItem Cell in Row.TablixCells.TablixCell)
                        {
                            AddTablixSections(Rdlc, Sections, DefaultDataItemId, Cell.Tablix);
                            GetSections(Rdlc, Sections, DefaultDataItemId, Cell.ReportItems, ParseFloat(Row.Height));
                        }
                    }
                }
            }

            /// <summary>
            /// Orders boxes top to bottom, then left to right: a box at (10, 50) sorts after one at
            /// (200, 40) because its Y is larger. Equal positions compare as 0.
            /// </summary>
            private static int CompareBox(RectangleF a, RectangleF b)
            {
                float dx = a.X - b.X;
                float dy = a.Y - b.Y;
                if (dx == 0 && dy == 0)
                {
                    return 0;
                }
                if (dy > 0)
                {
                    return 1;
                }
                if (dy < 0)
                {
                    return -1;
                }
                return dx > 0 ? 1 : -1;
            }

            /// <summary>
            /// Distributes loose controls among tablixes in vertical order, then emits every
            /// tablix's sections. A control wholly inside a tablix joins it with Y made relative to
            /// the tablix top; one that sorts before a tablix joins a generated tablix named '&lt;'
            /// plus that tablix's name, spanning from the previous tablix's bottom. Whatever is
            /// left joins one generated LastTextBoxTablix reaching down to SectionsHeight.
            /// </summary>
            public void AddTablixSections(RDLC Rdlc, List<RDLSection> Sections, string DefaultDataItemId, List<TablixItem> Tablix, List<Control> Controls = null, float SectionsHeight = 0)
            {
                TablixItem[] SortedTablix = Tablix.ToArray();
                Array.Sort(SortedTablix, new TablixItemComparerer());

                if (Controls != null)
                {
                    float Bottom = 0;
                    foreach (TablixItem CurrTablix in SortedTablix)
                    {
                        RectangleF TablixBox = CurrTablix.Box;
                        foreach (Control Ctrl in Controls)
                        {
                            if (Ctrl.TablixName == null)
                            {
                                // Containment is strict on the right and bottom: a control ending
                                // exactly on the tablix's right or bottom edge is not inside it.
                                if (Ctrl.Box.X >= TablixBox.X && Ctrl.Box.X + Ctrl.Box.Width < TablixBox.X + TablixBox.Width &&
                                    Ctrl.Box.Y >= TablixBox.Y && Ctrl.Box.Y + Ctrl.Box.Height < TablixBox.Y + TablixBox.Height)
                                {
                                    Ctrl.Box.Y -= TablixBox.Y;
                                    CurrTablix.Controls.Add(Ctrl);
                                    Ctrl.TablixName = CurrTablix.Name;
                                }
                                else if (CompareBox(Ctrl.Box, CurrTablix.Box) < 0)
                                {
                                    // Example: tablix T1 at Y 100 with height 300 and a text box
                                    // at Y 20 give <T1 with Top 0 and Height 100; the text box
                                    // keeps Y 20 because Bottom is still 0.
                                    TablixItem Before = Tablix.Find(x => x.Name == "<" + CurrTablix.Name);
                                    if (Before == null)
                                    {
                                        Before = new TablixItem();
                                        Before.Name = "<" + CurrTablix.Name;
                                        Before.Top = Bottom.ToString(CultureInfo.InvariantCulture);
                                        Before.Height = (TablixBox.Y - Bottom).ToString(CultureInfo.InvariantCulture);
                                        Tablix.Add(Before);
                                    }
                                    Before.Controls.Add(Ctrl);
                                    Ctrl.Box.Y -= Bottom;
                                    Ctrl.TablixName = Before.Name;
                                }
                            }
                        }
                        // Bottom tracks the lower edge of the last tablix handled, the top of the
                        // next generated container.
                        Bottom = TablixBox.Y + TablixBox.Height;
                    }

                    TablixItem LastTablix = null;
                    foreach (Control Ctrl in Controls)
                    {
                        if (Ctrl.TablixName == null)
                        {
                            if (LastTablix == null)
                            {
                                // Continuing the example, with T1 ending at 400 and SectionsHeight
                                // 500, a text box at Y 450 lands in LastTextBoxTablix with Top
                                // 400, Height 100 and Y 50.
                                LastTablix = new TablixItem();
                                LastTablix.Name = "LastTextBoxTablix";
                                LastTablix.Top = Bottom.ToString(CultureInfo.InvariantCulture);
                                LastTablix.Height = (SectionsHeight - Bottom).ToString(CultureInfo.InvariantCulture);
                                Tablix.Add(LastTablix);
                            }
                            Ctrl.Box.Y -= Bottom;
                            LastTablix.Controls.Add(Ctrl);
                        }
                    }
                }

                // Generated tablixes were appended to Tablix, so the sorted copy is rebuilt to
                // place them by their Top.
                if (SortedTablix.Length != Tablix.Count)
                {
                    SortedTablix = Tablix.ToArray();
                    Array.Sort(SortedTablix, new TablixItemComparerer());
                }

                AddTablixSections(Rdlc, Sections, DefaultDataItemId, SortedTablix);
            }

            /// <summary>
            /// Entry point for one ReportItems element: gathers its loose controls, including those
            /// in rectangles, and lets AddTablixSections assign them and produce sections in layout
            /// order.
            /// </summary>
            public List<RDLSection> GetSections(RDLC Rdlc, string DefaultDataItemId, float SectionHeight = 0)
            {
                List<RDLSection> Sections = new List<RDLSection>();
                List<Control> Controls = new List<Control>();
                PrepareControls(Controls);
                AddTablixSections(Rdlc, Sections, DefaultDataItemId, Tablix, Controls, SectionHeight);
                return Sections;
            }

            /// <summary>
            /// Sorts tablixes with CompareBox on their boxes.
            /// </summary>
            class TablixItemComparerer : IComparer<TablixItem>
            {
                public int Compare(TablixItem x, TablixItem y)
                {
                    return CompareBox(x.Box, y.Box);
                }
            }
        }

        public class BodyItem
        {
            public List<ReportItemsItem> ReportItems = new List<ReportItemsItem>();
        }

        public class PageHeaderFooter
        {
            public string PrintOnFirstPage;
            public string PrintOnLastPage;
            public string Height;
            public ReportItemsItem ReportItems = new ReportItemsItem();
        }

        /// <summary>
        /// Lengths as written in the report; the margin and size properties on RDLC convert them.
        /// </summary>
        public class PageItem
        {
            public string TopMargin;
            public string BottomMargin;
            public string LeftMargin;
            public string RightMargin;
            public string PageHeight;
            public string PageWidth;
            public PageHeaderFooter PageHeader = new PageHeaderFooter();
            public PageHeaderFooter PageFooter = new PageHeaderFooter();
        }

        public class ReportSectionItem
        {
            public string Width;
            public string Height;
            public BodyItem Body = new BodyItem();
            public PageItem Page = new PageItem();
        }

        public class ReportSectionsItem
        {
            public List<ReportSectionItem> ReportSection = new List<ReportSectionItem>();
        }

        /// <summary>
        /// The EmbeddedImage wrapper is flattened, so Name comes from its Name attribute and
        /// ImageData is copied as text into the Image attribute of a picture control.
        /// </summary>
        public class EmbeddedImageItem
        {
            public SkipLevel EmbeddedImage;
            public string Name;
            public string MIMEType;
            public string ImageData;
        }

        /// <summary>
        /// Root of the parsed tree; its field names match children of the Report element, and each
        /// ReportSections element adds one entry.
        /// </summary>
        public class ReportItem
        {
            public List<ReportSectionsItem> ReportSections = new List<ReportSectionsItem>();
            public List<EmbeddedImageItem> EmbeddedImages = new List<EmbeddedImageItem>();
        }
    }
}

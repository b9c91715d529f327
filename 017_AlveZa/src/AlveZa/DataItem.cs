using AlveZa;
using System.Collections.Generic;
using System.IO;

namespace AlveZa
{
    public partial class Report
    {


        /// 	<summary>
        ///     The DataItem object exposes the current dataitem.<para />
        ///     The object has a number of properties which can be used in different ways. </summary>
        public class DataItem
        {
            internal bool ShowHeader, ShowFooter;
            internal int GroupLevel;
            internal bool IsTotalled;
            internal AmountBuffer OwnTotals, RunningTotals;
            internal float SumTotal, FooterTotal;
            internal int ColumnCount;
            internal bool HasSubtotal;
            bool isPrinting;
            internal List<ColumnData> RowBuffers;
            internal bool IsVisible;
            internal DataItem Owner;
            private bool printOnlyIfDetail, newPagePerRecord, newPageAfterLastRecord, newPagePerGroup;
            internal bool IsInitialized;
            ///     <summary>The parent of this dataitem</summary>
            public DataItem Parent;
            ///     <summary>The id of this dataitem</summary>
            public string DataItemId;
            ///     <summary>The table that this dataitem refers to</summary>
            public string DataItemTable;
            ///     <summary>The C/AL variable associated with this dataitem</summary>
            public string DataItemVarName;
            internal bool HasDataSet;
            ///     <summary>Id of the dataset, generally the data item number.</summary>
            public int DataSetId;
            internal List<int> TotalFieldNos;
            internal DataItem LinkedDataItem;
            internal AmountBuffer[] GroupTotals = new AmountBuffer[0];
            internal int[] KeyFieldNos;
            internal string[] KeyFieldNames;
            internal string DataSetName, DataSetAlias;
            internal string[] ColumnNames;
            internal Dictionary<string, int> ColumnIndexes;
            internal bool HasFooterTotal, HasFooterCalc;
            internal string FilterText;
            internal int[] SortFieldNos;
            internal TotalVar[] TotalVars;
            internal string SortKey, FilterKey;
            internal int PageBreakLevel;
            internal string SourceTableName;
            internal string[] SourceColumns;
            internal string LabelText;
            internal List<RecordType> RecordTypes;
            internal List<string> TextValues;
            internal bool IsRepeated;
            internal string DisplayFormat;
            ///     <summary>The PDFs that are prepended, appended or stored for this dataitem</summary>
            public PDF Pdf;
            internal List<ReportSection> Sections;
            internal List<int> TotalsCausers;
            internal List<int> TotalFieldList;
            internal List<string> ColumnLabels;
            internal bool HasGroupTotals() => GroupTotals.Length != 0;
            
            ///     <summary>
            ///         Can be used to prepend PDF bytes to the PDF document
            ///     </summary>
            ///     <param name="blobStream">
            ///         Stream to prepend
            ///     </param>
            public void PrependPdf(Stream blobStream)
            {
                // The rest of the stream, from the current position, is read into memory over as
                // many reads as it takes. Its size comes from Length, so this assumes a seekable
                // stream no larger than int.MaxValue.
                byte[] buffer = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                Pdf.Prepend(new ImageBytes(ImageCodec.ImageFormat2.Pdf, buffer));
            }

            ///     <summary>
            ///         Can be used to append PDF bytes to the PDF document
            ///     </summary>
            ///     <param name="blobStream">
            ///         Stream to append
            ///     </param>
            public void AppendPdf(Stream blobStream)
            {
                byte[] buffer = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                Pdf.Append(new ImageBytes(ImageCodec.ImageFormat2.Pdf, buffer));
            }

            ///     <summary>
            ///         Stores PDF bytes that can later be appended or prepended to the PDF document
            ///     </summary>
            ///     <param name="key">
            ///         Reference key
            ///     </param>
            ///     <param name="blobStream">
            ///         Stream to store
            ///     </param>
            public void StorePdf(string key, Stream blobStream)
            {
                byte[] buffer = new BinaryReader(blobStream).ReadBytes((int)(blobStream.Length - blobStream.Position));
                Pdf.Store(key, new ImageBytes(ImageCodec.ImageFormat2.Pdf, buffer));
            }

            internal void ClearRows()
            {
                if (RowBuffers != null)
                {
                    foreach (ColumnData s in RowBuffers)
                    {
                        s.Values.Clear();
                    }
                }
            }

            internal bool IsPrinting() => isPrinting;

            internal void SetPrinting(bool b)
            {
                isPrinting = b;
                // Starting to print marks every ancestor as having a subtotal. Setting this to
                // false does not clear those ancestor flags.
                if (isPrinting)
                {
                    for (DataItem parent = Parent; parent != null; parent = parent.Parent)
                    {
                        parent.HasSubtotal = true;
                    }
                }
            }

            /// <summary>Do not print the dataitem unless it contains lines</summary>
            public bool PrintOnlyIfDetail {
                get { return printOnlyIfDetail; } set { printOnlyIfDetail = value; }
            }

            /// <summary>Eject the page after printing one record. 
            /// The report ends with a blank page if the report's page is not reset (set to 0) at the end of this dataitem.</summary>
            public bool NewPagePerRecord {
                get { return newPagePerRecord; } set { newPagePerRecord = value; }
            }

            /// <summary>Eject the page at the end of printing</summary>
            public bool NewPageAfterLastRecord {
                get { return newPageAfterLastRecord; } set { newPageAfterLastRecord = value; }
            }

            /// <summary>Eject the page after printing one record. The report ends with a blank page
            /// if the report's page is not reset (set to 0) at the end of this dataitem.</summary>
            public bool NewPagePerGroup {
                get { return newPagePerGroup; } set { newPagePerGroup = value; }
            }

            internal void CheckAllowed(string b, string c)
            {
                // Only dataitems that are initialized may be used here. b and c fill in the "{0}
                // can only be used within {1} section" message.
                if (!IsInitialized)
                {
                    throw new System.Exception(string.Format(ResourceStrings.GetString(1812806152)/*@"{0} can only be used within {1} section"*/, b, c));
                }
            }

            ///     <summary>Returns the id of the GrouptotalField that causes page-break as an int ( 0 if no field causes page-breaks )</summary>
            public int TotalsCausedBy {
                get {
                    return (TotalsCausers.Count > 0) ? TotalsCausers[0] : 0;
                }
            }

            int copies;
            /// <summary>
            /// Represents the number of print per dataitem. By default it takes the value of the report copies.
            /// </summary>
            public int Copies {
                get {
                    return copies;
                }
                set {
                    copies = value;
                }
            }

            /// 	<summary>Returns the number in DataItemTable (only relevant for datasets of functions)</summary>
            public int TableNo {
                get {
                    // This assumes DataItemTable has a five-character prefix followed by a number.
                    // Other values make Substring or int.Parse throw.
                    return int.Parse(DataItemTable.Substring(5));
                }
            }

            ///  <summary>
            ///INTERNAL Initializes the totals fields of this dataitem</summary>
            internal void InitTotals()
            {
                // GroupLevel is the number of values in each buffer. RunningTotals is created with
                // group index -1 and OwnTotals with 0, which matches the groupNo cases in
                // GetTotal.
                if (GroupLevel != 0)
                {
                    OwnTotals = new AmountBuffer(GroupLevel, 0);
                    RunningTotals = new AmountBuffer(GroupLevel, -1);
                }
                // If TotalFieldList is empty, GroupTotals is not assigned here, so whatever value
                // it already had is kept.
                if (TotalFieldList.Count > 0)
                {
                    int index = 0;
                    GroupTotals = new AmountBuffer[TotalFieldList.Count];
                    foreach (var x in TotalFieldList)
                    {
                        GroupTotals[index++] = new AmountBuffer(GroupLevel, x);
                    }
                }
            }

            /// <summary>INTERNAL Returns the value of the grouptotalfield that causes page-breaks</summary>
            internal int GetTotalsCausedBy() => (TotalsCausers.Count > 0) ? TotalsCausers[0] : 0;

            /// <summary>INTERNAL Calculates the subtotals for all GroupTotalFields</summary>
            internal void LinkTotals()
            {
                // Own totals and all group totals take in the current running totals.
                // RunningTotals is only set up when GroupLevel was not 0.
                if (RunningTotals != null)
                {
                    OwnTotals.AddValues(RunningTotals);
                    foreach (AmountBuffer x in GroupTotals)
                    {
                        x.AddValues(RunningTotals);
                    }
                }
            }

            /// <summary>INTERNAL Extends the dice to room for another grouptotalfield</summary>
            internal void SetGroupLevel(int dhmTabNo)
            {
                // Field numbers below 0 or above 1000 are rejected. A dataitem without
                // RunningTotals cannot hold group total fields either, because RunningTotals is
                // only created when GroupLevel is not 0.
                if (dhmTabNo < 0 || this.RunningTotals == null || dhmTabNo > 1000)
                {
                    throw new System.Exception(string.Format(ResourceStrings.GetString(1812806264)/*@"The {0} has a reference to a GroupTotalField {1} that does not exist."*/, DataItemId, dhmTabNo));
                }
                // When the buffers are too small, new buffers are made with room for field numbers
                // 0 up to dhmTabNo, and the old values are copied into them. For example, field 5
                // on a buffer with 3 values sets GroupLevel to 6.
                if (dhmTabNo >= this.RunningTotals.ValueCount())
                {
                    // The old buffers are kept in locals here because InitTotals replaces all
                    // three fields.
                    AmountBuffer tempOwnTotals = OwnTotals;
                    AmountBuffer tempDataItemTotal = RunningTotals;
                    AmountBuffer[] tempGroupTotals = GroupTotals;
                    GroupLevel = dhmTabNo + 1;
                    InitTotals();
                    OwnTotals.CopyValuesFrom(tempOwnTotals);
                    RunningTotals.CopyValuesFrom(tempDataItemTotal);
                    // This also runs through tempGroupTotals. That is only safe when InitTotals
                    // rebuilt GroupTotals with the same count, which holds because TotalFieldList
                    // is not changed here.
                    if (GroupTotals != null)
                    {
                        for (int i = 0; i < tempGroupTotals.Length; i++)
                        {
                            GroupTotals[i].CopyValuesFrom(tempGroupTotals[i]);
                        }
                    }
                }
            }

            /// <summary>INTERNAL Add to the specified grouptotalfield a value, extends dice if necessary</summary>
            internal void AddTotal2(int hmtabNo, decimal x)
            {
                // The buffers are grown before the write, so any field number from 0 to 1000 is
                // accepted.
                SetGroupLevel(hmtabNo);
                RunningTotals.SetValue2(hmtabNo, x);
            }

            /// <summary>INTERNAL Get a grouptotalfield value, extends grouptotalfields if necessary</summary>
            internal decimal GetTotal(int hmtabNo, int groupNo)
            {
                SetGroupLevel(hmtabNo);
                // The groupNo values mean the following. -3 gives own plus running total. -2
                // clears the running value and returns 0. -1 gives the running total. 0 gives the
                // own total. Any other value reads the matching group buffer and clears it, so
                // each group total can be read only once per group; a second read returns 0.
                switch (groupNo)
                {
                    case -3:
                        return OwnTotals.GetValue3(hmtabNo) + RunningTotals.GetValue3(hmtabNo);
                    case -2:
                        RunningTotals.SetValue2(hmtabNo, 0M);
                        return 0M;
                    case -1:
                        return RunningTotals.GetValue3(hmtabNo);
                    case 0:
                        return OwnTotals.GetValue3(hmtabNo);
                    default:
                        foreach (AmountBuffer x in GroupTotals)
                        {
                            if (x.GroupIndex == groupNo)
                            {
                                decimal y = x.GetValue3(hmtabNo);
                                x.SetValue2(hmtabNo, 0M);
                                return y;
                            }
                        }
                        return 0M;
                }
            }

            /// <summary>INTERNAL Includes an additional totalfield in the totalsCausedBy array</summary>
            internal void AddTotalField(int n)
            {
                TotalFieldList.Add(n);
            }

            /// <summary>Sets all grouptotalfields to value zero</summary>
            public void ResetTotals()
            {
                if (RunningTotals != null)
                {
                    OwnTotals.ResetValues();
                    RunningTotals.ResetValues();
                }
                if (HasGroupTotals())
                {
                    foreach (AmountBuffer x in GroupTotals)
                    {
                        x.ResetValues();
                    }
                }
                TotalsCausers.Clear();
                // Each entry is inserted at the front, so TotalsCausers ends up holding
                // TotalFieldList in reverse order. TotalsCausedBy then returns the last field that
                // was added.
                foreach (int x in TotalFieldList)
                {
                    TotalsCausers.Insert(0, x);
                }
            }

            /// <summary>INTERNAL Reset Dataitemtotal</summary>
            internal void ResetRunningTotals()
            {
                RunningTotals?.ResetValues();
            }

            /// <summary>INTERNAL Initializes variables associated with the dataitem</summary>
            internal void CalculateSections()
            {
                ReportSection curSec;
                // Each section's height is built from the sections after it, so the loop must
                // visit every section in list order; InsertSection keeps the list sorted by
                // SectionKind for this.
                int i;
                int lastPrinted = -1;
                for (i = 0; i < Sections.Count; i++)
                {
                    curSec = Sections[i];
                    // consolidate transheader
                    if (curSec.SectionKind == 0 || curSec.SectionKind == ReportSection.SectionType.TransHeader)
                    {
                        // Runs of kind 0 or TransHeader sections that follow each other are folded
                        // into the first one: its rightOffset collects the leftOffset of every
                        // later section in the run. For example, three headers with leftOffsets
                        // 10, 20 and 30 give the first one a rightOffset increased by 50.
                        for (int j = i + 1; j < Sections.Count; j++)
                        {
                            if (Sections[j].SectionKind != 0 && Sections[j].SectionKind != ReportSection.SectionType.TransHeader)
                                break;
                            curSec.rightOffset += Sections[j].leftOffset;
                        }
                    }

                    // A footer that is not visible marks the dataitem as having a footer total,
                    // and a printed footer marks it as having a footer calc. The |= means one
                    // matching section anywhere in the list is enough to set the flag.
                    HasFooterTotal |= curSec.SectionKind == ReportSection.SectionType.Footer && !curSec.isVisible;
                    HasFooterCalc |= curSec.SectionKind == ReportSection.SectionType.Footer && curSec.isPrinted;
                    if (curSec.SectionKind == 0 || curSec.SectionKind == ReportSection.SectionType.TransHeader)
                        SumTotal += curSec.leftOffset;
                    // bottomOffset is the section's own height plus every later visible section.
                    // While the current section and the sections right after it are repeated,
                    // those sections count even when they are not visible.
                    if (curSec.isPrinted)
                    {
                        lastPrinted = i;
                        curSec.bottomOffset = curSec.leftOffset;
                        bool repeated = curSec.isRepeated;
                        for (int j = i + 1; j < Sections.Count; j++)
                        {
                            if (repeated || Sections[j].isVisible)
                            {
                                curSec.bottomOffset += Sections[j].leftOffset;
                            }
                            // After the first section that is not repeated, the repeated run is
                            // over, so only visible sections are added from then on.
                            if (repeated && !Sections[j].isRepeated)
                            {
                                repeated = false;
                            }
                        }
                    }
                    // Visible footers and TransFooters add to FooterTotal. Every other section
                    // instead gets a sectionHeight covering itself, later sections of its kind and
                    // all later footers.
                    if (curSec.SectionKind == ReportSection.SectionType.Footer && curSec.isVisible || curSec.SectionKind == ReportSection.SectionType.TransFooter)
                        FooterTotal += curSec.leftOffset;
                    else
                    {
                        ReportSection.SectionType sectionType = curSec.SectionKind;
                        for (int j = i; j < Sections.Count; j++)
                        {
                            ReportSection secondSec = Sections[j];
                            if (secondSec.SectionKind == sectionType || secondSec.SectionKind == ReportSection.SectionType.Footer && secondSec.isVisible || secondSec.SectionKind == ReportSection.SectionType.TransFooter)
                            {
                                curSec.sectionHeight += secondSec.leftOffset;
                                if (!secondSec.isRepeated)
                                {
                                    // After a matching section that is not repeated, sectionType
                                    // becomes None, so sections of the same kind are no longer
                                    // added. Visible footers and TransFooters are still added
                                    // after that.
                                    sectionType = ReportSection.SectionType.None;
                                }
                            }
                        }
                    }
                    // Each section also reserves room for the parent's footers. Because of this,
                    // the parent's sections must already be calculated before this one.
                    if (Parent != null)
                        curSec.sectionHeight += Parent.FooterTotal;
                }
                // If no section is printed, lastPrinted stays -1 and no section is marked
                // IsLastPrinted.
                if (lastPrinted != -1)
                {
                    Sections[lastPrinted].IsLastPrinted = true;
                }
                // The parent's totals are added after the loop, so they are included in
                // FooterTotal and SumTotal but not in the per-section sums made inside the loop.
                if (Parent != null)
                {
                    FooterTotal += Parent.FooterTotal;
                    SumTotal += Parent.SumTotal;
                }
            }

            /// <summary>INTERNAL Finds the section with the specified name</summary>
            internal ReportSection FindSection(string name)
            {
                ReportSection maxSec;
                if ((maxSec = Sections.Find(x => x.SectionName == name)) != null)
                    return maxSec;
                throw new System.Exception(string.Format(ResourceStrings.GetString(1812807102)/*@"The {0} has a reference to a Section {1} that does not exist."*/, DataItemId, name));
            }

            /// <summary>INTERNAL Adds a section to the dataitem</summary>
            internal void InsertSection(string esName, ReportSection curSec)
            {
                int n = 0;
                // The section goes in before the first section with a higher SectionKind. A
                // section of a kind that is already present therefore goes after the existing ones
                // of that kind, and the list stays sorted by kind. The esName argument is not
                // used.
                foreach (ReportSection sec in Sections)
                {
                    if (curSec.SectionKind < sec.SectionKind)
                    {
                        Sections.Insert(n, curSec);
                        return;
                    }
                    n++;
                }
                Sections.Add(curSec);
            }

            #region PDF
            /// <summary>
            /// Each DataItem supports adding PDFs before and after the contents of the section.
            /// </summary>
            public class PDF
            {
                internal bool IsReadOnly;
                internal List<ImageBytes> PrependImages;
                internal List<PageOffset2> PrependStoredList;
                internal List<ImageBytes> AppendImages;
                internal List<PageOffset2> AppendStoredList;
                internal Dictionary<string, ImageBytes> StoredImages;
                internal Dictionary<string, PageOffset2> StoredPages;
                internal List<PageOffset2> AppendFromStoreList;
                internal List<PageOffset2> PendingAppendList;
                internal List<PageOffset2> PrependFromStoreList;
                internal ImageBytes PendingAppendImage;
                internal ImageBytes PendingPrependImage;
                #region Global Properties
                bool increasePageNo;
                /// 	<summary>Used for concatenated PDFs and must be set to true if the number of pages for the pdf should be considered by TOTALPAGES</summary>
                public bool IncreasePageNo
                {
                    get { return increasePageNo; }
                    set { increasePageNo = value; }
                }
                #endregion

                void EnsureWritable()
                {
                    if (IsReadOnly)
                    {
                        throw new System.Exception(ResourceStrings.GetString(1812805746)/*@"It is not possible to edit the Pdf-Variable on its own!"*/);
                    }
                }

                void ThrowUnsupported(string fl)
                {
                    throw new System.Exception(ResourceStrings.GetString(1812806589) + fl + ResourceStrings.GetString(1812806574)/*@"As the PdfViewer Controls.for VCL and .NET does not support " + fl + @" it does not work to Add it."*/);
                }

                /// <summary>
                /// 	<para>
                /// The Prepend function is used to Prepend different PDF through an extra parameter.
                /// </para>	</summary>
                /// 	
                public void Prepend(string x)
                {
                    ThrowUnsupported(ResourceStrings.GetString(1812806492)/*@"PDFs from strings"*/);
                }

                public void Prepend(ImageBytes image)
                {
                    EnsureWritable();
                    {
                        if (PrependImages == null)
                        {
                            PrependImages = new List<ImageBytes>();
                        }
                        PrependImages.Add(image);
                    }
                }

                /// <summary>
                /// 	<para>The Add function is used to add different PDF through an extra parameter.</para>	</summary>
                /// <param name="x">
                ///     PDF file to add
                /// </param>
                ///
                public void Append(string x)
                {
                    ThrowUnsupported(ResourceStrings.GetString(1812806478)/*@"PDFs from strings"*/);
                }

                public void Append(ImageBytes image)
                {
                    EnsureWritable();
                    {
                        if (AppendImages == null)
                        {
                            AppendImages = new List<ImageBytes>();
                        }
                        AppendImages.Add(image);
                    }
                }

                /// <summary>
                ///     <para>The Store function is used to load PDF, that later can be appended or prepended.</para>	
                ///</summary>
                /// <param name="key">
                ///     Reference key
                /// </param>
                /// <param name="x">
                ///     PDF file to store in PDF store
                /// </param>
                /// 	
                public void Store(string key, string x)
                {
                    ThrowUnsupported(ResourceStrings.GetString(1812806521)/*@"PDFs from strings"*/);
                }

                public void Store(string key, ImageBytes image)
                {
                    EnsureWritable();
                    if (StoredImages == null)
                    {
                        StoredImages = new Dictionary<string, ImageBytes>();
                    }
                    // Storing under an existing key replaces the earlier PDF.
                    StoredImages[key] = image;
                }

                /// <summary>
                ///     Append stored PDF to report with reference key
                /// </summary>
                /// <param name="key">
                ///         Refrence key
                /// </param>
                public void AppendFromStore(string key)
                {
                    // An unknown key, or a store with nothing in it, is ignored without an error.
                    // Lookups use StoredPages, not StoredImages, which Store fills.
                    if (StoredPages != null)
                    {
                        if (StoredPages.TryGetValue(key, out PageOffset2 cache))
                        {
                            if (AppendFromStoreList == null)
                            {
                                AppendFromStoreList = new List<PageOffset2>();
                            }
                            AppendFromStoreList.Add(cache);
                        }
                    }
                }

                /// <summary>
                ///     Prepend stored PDF to report with reference key
                /// </summary>
                /// <param name="key">
                ///         Refrence key
                /// </param>
                public void PrependFromStore(string key)
                {
                    if (StoredPages != null)
                    {
                        if (StoredPages.TryGetValue(key, out PageOffset2 cache))
                        {
                            if (PrependFromStoreList == null)
                            {
                                PrependFromStoreList = new List<PageOffset2>();
                            }
                            PrependFromStoreList.Add(cache);
                        }
                    }
                }

                /// <summary>
                /// Swaps the pending append list with the append-from-store list, and swaps the
                /// pending prepend and append images.
                /// </summary>
                internal void SwapPendingLists()
                {
                    List<PageOffset2> tempDataItemPDF = PendingAppendList;
                    PendingAppendList = AppendFromStoreList;
                    AppendFromStoreList = tempDataItemPDF;
                    ImageBytes tempBytes = PendingPrependImage;
                    PendingPrependImage = PendingAppendImage;
                    PendingAppendImage = tempBytes;
                }

                /// <summary>
                /// The append-from-store list carries over as the pending appends. Both from-store
                /// lists are cleared for the next pass.
                /// </summary>
                internal void ResetPendingLists()
                {
                    PendingAppendList = AppendFromStoreList;
                    PrependFromStoreList = null;
                    AppendFromStoreList = null;
                }

                /// <summary>
                ///     <para>The Add function is used to add a PDF file from hard dist.</para>	
                /// </summary>
                ///	<param name="key">
                ///     Reference key
                /// </param>
                /// <param name="image">
                ///     PDF file to add
                /// </param>
                public void Add(string key, string image)
                {
                    throw new System.Exception(ResourceStrings.GetString(1812806501) + image + ResourceStrings.GetString(1812806296)/*@"Unable to locate PDF file '"+ image +@"', please get a commercial version."*/);
                }
            }
            #endregion
        }

        /// <summary>
        /// Inserts Debugging-information into a given file on each print.
        /// </summary>
        public class Debugger
        {
            /// <summary>
            /// Available debugger elements.
            /// </summary>
            public enum Element
            {
                AlveZaReports,
                Report,
                ObjectId,
                LanguageId,
                Definition,
                Pre,
                Post,
                DataItem,
                PreDataItem,
                WriteDataItem,
                PostDataItem,
                DataItemId,
                WriteGroupTotal,
                GroupTotalFieldNo,
                WriteSection,
                OutputSection,
                SectionId,
                Output,
                WriteControl,
                ControlId,
                Text,
                Paper,
                Height,
                Width,
                Top,
                Bottom,
                Left,
                Right,
                PageOffset,
                Debug,
                DataType,
                AddGroupTotalField,
                CurrentKey,
                Columns,
                Column
            }

            /// <summary>Converts a debugger element name into its corresponding type</summary>
            public static Element ParseElement(string Name)
            {
                return (Element)System.Enum.Parse(typeof(Element), Name);
            }

            private bool showOutput;
            /// <summary>
            /// Whether debugger output should be written to file.
            /// </summary>
            public bool ShowOutput
            {
                get { return showOutput; }
                set
                {
                    // Switching output on without a file name first creates a default temp path.
                    // Setting OutputFileName opens the writer at once.
                    if (value && string.IsNullOrEmpty(OutputFileName))
                        OutputFileName = BuildTempFilePath(ResourceStrings.GetString(1812807140)/*@"\AlveZaReports.xml"*/, string.Empty, ResourceStrings.GetString(1812806928)/*@"tmp"*/);
                    showOutput = value;
                }
            }

            private System.Xml.XmlWriter writer;
            private string outputFileName;
            /// <summary>
            /// The path to the XML file where debugger output is written to.
            /// </summary>
            public string OutputFileName
            {
                get { return outputFileName; }
                set
                {
                    // The previous trace is closed before a new file is opened. Any existing file
                    // at the new path is deleted, so each name starts empty.
                    if (writer != null)
                    {
                        writer.WriteEndDocument();
                        writer.Close();
                    }

                    outputFileName = value;

                    if (File.Exists(outputFileName))
                    {
                        File.Delete(outputFileName);
                    }

                    System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                    settings.Indent = true;
                    // Entitize keeps line breaks in attribute values, such as report definitions
                    // and control texts, when the file is read back.
                    settings.NewLineHandling = System.Xml.NewLineHandling.Entitize;
                    writer = System.Xml.XmlWriter.Create(outputFileName, settings);
                    writer.WriteStartDocument();
                    writer.WriteStartElement(Element.AlveZaReports.ToString());
                }
            }

            /// <summary>Writes Name and Value to the output file</summary>
            public void Write(string Name, string Value)
            {
                if (writer != null)
                {
                    writer.WriteElementString(Name, Value);
                }
            }

            /// <summary>INTERNAL Appends a report definition element to the XML provided that ShowOutput is set to true</summary>
            internal void WriteReportStart(string reportDefinition, string name, int languageId, AlveZaPrinterSettings FPS)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Element.Report.ToString());
                    writer.WriteAttributeString(Element.ObjectId.ToString(), name);
                    writer.WriteAttributeString(Element.LanguageId.ToString(), languageId.ToString());
                    writer.WriteAttributeString(Element.Definition.ToString(), reportDefinition);
                    writer.WriteStartElement(Element.Paper.ToString());
                    writer.WriteAttributeString(Element.Width.ToString(), FPS.PageWidth.ToString());
                    writer.WriteAttributeString(Element.Height.ToString(), FPS.PageHeight.ToString());
                    writer.WriteAttributeString(Element.Top.ToString(), FPS.TopMargin.ToString());
                    writer.WriteAttributeString(Element.Bottom.ToString(), FPS.BottomMargin.ToString());
                    writer.WriteAttributeString(Element.Left.ToString(), FPS.LeftMargin.ToString());
                    writer.WriteAttributeString(Element.Right.ToString(), FPS.RightMargin.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }
            /// <summary>INTERNAL Appends a simple element to the XML if ShowOutput is set to true</summary>
            private void WriteElement(Element Name)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Name.ToString());
                    writer.WriteEndElement();
                }
            }

            /// <summary>INTERNAL Adds an element describing the addition of a grouptotal field for a dataitem</summary>
            internal void WriteAddGroupTotalField(string dataItemId, int groupTotalFieldNo)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Element.AddGroupTotalField.ToString());
                    writer.WriteAttributeString(Element.DataItemId.ToString(), dataItemId);
                    writer.WriteAttributeString(Element.GroupTotalFieldNo.ToString(), groupTotalFieldNo.ToString());
                    writer.WriteEndElement();
                }
            }

            /// <summary>INTERNAL Appends a Pre element to the XML if ShowOutput is set to true</summary>
            internal void WritePre()
            {
                WriteElement(Element.Pre);
            }

            /// <summary>INTERNAL Appends a Post element to the XML if ShowOutput is set to true</summary>
            internal void WritePostAndClose()
            {
                WriteElement(Element.Post);
                Close();
            }

            /// <summary>Closes the XML if ShowOutput is set to true</summary>
            public void Close()
            {
                if (writer != null)
                {
                    writer.Flush();
                    writer.Close();
                    writer = null;
                }
            }

            /// <summary>INTERNAL Appends a dataitem element to the XML if ShowOutput is set to true</summary>
            internal void WriteDataItemStart(string dataItemId)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Element.DataItem.ToString());
                    writer.WriteAttributeString(Element.DataItemId.ToString(), dataItemId);
                    WriteElement(Element.PreDataItem);
                }
            }

            /// <summary>INTERNAL Records writing of a dataitem</summary>
            internal void WriteDataItemFields(string dataItemId, ReportHost rec, int languageId)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Element.WriteDataItem.ToString());
                    writer.WriteAttributeString(Element.LanguageId.ToString(), languageId.ToString());
                    DesignerHost dataSet = rec as DesignerHost;
                    if (dataSet != null)
                    {
                        writer.WriteAttributeString(Element.CurrentKey.ToString(), dataSet.GetCurrentKey(dataItemId));
                        bool first = true;
                        // The Columns wrapper is only written when at least one column exists.
                        foreach (KeyValuePair<string, string> p in dataSet.GetColumns(dataItemId))
                        {
                            if (first)
                            {
                                writer.WriteStartElement(Element.Columns.ToString());
                                first = false;
                            }
                            writer.WriteStartElement(Element.Column.ToString());
                            writer.WriteAttributeString(p.Key, p.Value);
                            writer.WriteEndElement();
                        }
                        if (!first)
                        {
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();
                }
            }

            /// <summary>INTERNAL Appends a Post element to the XML if ShowOutput is set to true</summary>
            internal void WriteDataItemEnd(string dataItemId)
            {
                // This closes the DataItem element opened in WriteDataItemStart, so the start and
                // end calls must be paired.
                if (writer != null)
                {
                    WriteElement(Element.PostDataItem);
                    writer.WriteEndElement();
                }
            }

            /// <summary>INTERNAL Appends bookkeeping information of writing a grouptotal field to the XML if ShowOutput is set to true</summary>
            internal void WriteGroupTotal3(string dataItemId, int groupTotalFieldNo)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Element.WriteGroupTotal.ToString());
                    writer.WriteAttributeString(Element.GroupTotalFieldNo.ToString(), groupTotalFieldNo.ToString());
                    writer.WriteEndElement();
                }
            }

            /// <summary>
            /// INTERNAL Appends bookkeeping information of writing a grouptotal field to the XML if ShowOutput is set to true
            /// </summary>
            internal void WriteGroupTotalDefault(string dataItemId)
            {
                WriteGroupTotal3(dataItemId, 0);
            }

            /// <summary>INTERNAL Appends an element describing the writing of a section</summary>
            internal void WriteSectionStart(string sectionName, string sectionType)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Element.WriteSection.ToString());
                    writer.WriteAttributeString(Element.SectionId.ToString(), sectionType);
                }
            }

            /// <summary>INTERNAL Appends a element describing the output of a section</summary>
            internal void WriteOutputSection(bool output, float pageOffset)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Element.OutputSection.ToString());
                    writer.WriteAttributeString(Element.Output.ToString(), output.ToString().ToLower());
                    writer.WriteAttributeString(Element.PageOffset.ToString(), pageOffset.ToString());
                    writer.WriteEndElement();
                    // The second WriteEndElement closes the WriteSection element opened by
                    // WriteSectionStart.
                    writer.WriteEndElement();
                }
            }

            /// <summary>INTERNAL Appends a element describing a control writing event</summary>
            internal void WriteControl3(string Name, string text, string TypeName)
            {
                if (writer != null)
                {
                    writer.WriteStartElement(Element.WriteControl.ToString());
                    writer.WriteAttributeString(Element.ControlId.ToString(), Name);
                    // Each control character is replaced with '?'. Replace changes every copy of
                    // that character, and the string keeps its length, so the index stays valid.
                    for (int index = 0; index < text.Length; index++)
                        if (text[index] < ' ') //Non-printable characters are replaced
                            text = text.Replace(text[index], '?');
                    writer.WriteAttributeString(Element.Text.ToString(), text);
                    if (TypeName != null)
                    {
                        writer.WriteAttributeString(Element.DataType.ToString(), TypeName);
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        ///     Represents the report fields collection object</summary>
        public class FieldExtension
        {
            private AddressRecord Report2;
            private Microsoft.Dynamics.Nav.Runtime.NCLMetaField MetaField;
            private string FieldName;
            /// <summary>
            /// Gets a boolean that indicates if the field has value.
            /// </summary>
            public bool HasValue {
                get {
                    Microsoft.Dynamics.Nav.Runtime.NavValue navvalue = Report2.Record.GetFieldValue(this.MetaField.FieldNo);
                    string @string;
                    // A field has a value when its formatted text is not empty.
                    return Report2.Context.FormatValue((Microsoft.Dynamics.Nav.Runtime.NavValue)navvalue, (string) null, out @string, (string) null) as string != string.Empty;
                }
            }

            /// <summary>Formats the Field value</summary>
            ///     <param name="formatString">
            ///     Format string for the field
            /// </param>
            /// <param name="delimter">
            ///     Caption delimiter
            /// </param>
            /// <param name="languageId">
            ///     Languageid to be used in formating caption.
            /// </param>
            public string Format(string delimter, string formatString, int languageId)
            {
                Microsoft.Dynamics.Nav.Runtime.NavValue fieldValue = Report2.Record.GetFieldValue(MetaField.FieldNo);
                string fieldValueAsString, navtext;
                fieldValueAsString = ((Microsoft.Dynamics.Nav.Runtime.NavObject)fieldValue).NavType ==
                                     Microsoft.Dynamics.Nav.Types.NavType.Option
                    ? MetaField.FieldOptionMetadata.GetCaptionFromIndex((int)fieldValue.ClientObject)
                    : Report2.Context.FormatValue((Microsoft.Dynamics.Nav.Runtime.NavValue)fieldValue, (string) null, out navtext,
                        formatString) as string;
                // When the formatted value is empty, the caption and delimiter are left out as
                // well.
                if (fieldValueAsString == string.Empty)
                {
                    return string.Empty;
                }
                return WordWrap.WrapText(Report2.GetFieldCaption(Report2.Record, MetaField.FieldNo), languageId) + delimter + fieldValueAsString;
            }

            /// <summary>Formats the Field value</summary>
            ///     <param name="formatString">
            ///     Format string for the field
            /// </param>
            /// <param name="delimter">
            ///     Caption delimiter
            /// </param>
            public string Format(string delimter, string formatString)
            {
                return Format(delimter, formatString, Report2.Context.GetTotalPages());
            }

            /// <summary>Formats the Field value</summary>
            ///     <param name="delimter">
            ///     Caption delimiter
            /// </param>
            public string Format(string delimter)
            {
                return Format(delimter, null);
            }

            /// <summary>Formats the Field</summary>
            public string Format()
            {
                return Format(ResourceStrings.GetString(1812806668)/*@": "*/, null);
            }

            /// <summary>Formats a normalized address using the specified delimiter and the reports culture</summary>
            public string FormatAddress()
            {
                return FormatAddress(ResourceStrings.GetString(1812798908));
            }

            /// <summary>Formats a normalized address using the specified delimiter</summary>
            public string FormatAddress(string delimiter)
            {
                return FormatAddress(delimiter, Report2.Context.GetTotalPages());
            }

            /// <summary>Formats a normalized address using the specified delimiter</summary>
            public string FormatAddress(string delimiter, int lcid)
            {
                // Only fields whose name ends in "ADDRESS" are address formatted. Other fields
                // fall back to Format().
                if (!FieldName.EndsWith(ResourceStrings.GetString(1812819796)/*@"ADDRESS"*/))
                    return ((object)this).ToString();
                return
                    Report2.BuildSuffixedFormat(FieldName, delimiter, lcid, Report2.Context.GetSectionCount());
            }

            ///     <summary>Calculates the sum of the flowfield without the need to calculate other fields at the same time</summary>
            public decimal Sum {
                get {
                    // CalcSums overwrites the field in the record, so the original value is put
                    // back after the sum is read.
                    Microsoft.Dynamics.Nav.Runtime.NavValue navvalue = Report2.Record.GetFieldValue(MetaField.FieldNo);
                    if (Report2.Record.ALCalcSums(MetaField.FieldNo)) 
                    {
                        Microsoft.Dynamics.Nav.Runtime.NavValue result = Report2.Record.GetFieldValue(MetaField.FieldNo);
                        Report2.Record.SetFieldValue(MetaField.FieldNo, (Microsoft.Dynamics.Nav.Runtime.NavValue)navvalue);
                        return Microsoft.Dynamics.Nav.Runtime.Decimal18.ToDecimal(result.ToDecimal());
                    }
                    return decimal.Zero;
                }
            }
            ///<summary>Returns the thumbnail of the record</summary>
            public object Thumbnail {
                get {
                    Microsoft.Dynamics.Nav.Runtime.NCLMetaField fieldByNo = Report2.Record.MetaTable.GetFieldByNo(this.MetaField.FieldNo);
                    if (fieldByNo.FieldNavType.ToString() == ResourceStrings.GetString(1812806715) /*@"MEDIA"*/ ||
                        fieldByNo.FieldNavType.ToString() == ResourceStrings.GetString(1812806692) /*@"MediaSet"*/)
                    {
                        System.Guid mediaId = DesignerHost.ToGuid(Report2.Record.GetFieldValue(fieldByNo));
                        if (Report2.Context.HasTable(2000000185))
                        {
                            using (Microsoft.Dynamics.Nav.Runtime.NavRecord local1 = new Microsoft.Dynamics.Nav.Runtime.NavRecord((Microsoft.Dynamics.Nav.Runtime.NavReport)Report2.Context.CurrentView, 2000000185, 0))
                            {
                                local1.ALSetRange(2, (Microsoft.Dynamics.Nav.Runtime.NavValue)new Microsoft.Dynamics.Nav.Runtime.NavGuid(mediaId));
                                if (local1.ALFindFirst(Microsoft.Dynamics.Nav.Types.DataError.TrapError))
                                {
                                    local1.ALCalcFields(new int[1] {3});
                                    return
                                        ImageCodec.FromBytes(local1.GetFieldValue(3).GetBytes());
                                }
                            }
                        }
                    }
                    return null;
                }
            }

            /// <summary>The FormatAddress function formats the normalized fields Address 1..8 used in the report properties string in the culture of current report</summary>
            public override string ToString()
            {
                return Format();
            }
        }

        /// <summary>
        ///     Contains settings used for determining the layout and capabilities of the printer
        /// </summary>
        public partial class AlveZaPrinterSettings
        {
            internal LayoutTypeEnum LayoutType;
            internal byte[] LogoBytes, StampBytes;
            internal string Compatibility, DevModeData, AdditionalArguments;
            internal bool IsColor, IsLandscape, HasPageLinks;
            internal int CopyCount, PageCount2, RowCount, PageIndex, ExportIndex;
            private int defaultPaperRawKind;
            internal System.Drawing.Printing.PrinterSettings.PaperSourceCollection PaperSources;
            internal System.Drawing.Printing.PaperSize PaperSize, DefaultPaperSize;
            private PrintRangeSettings currentSettings;
            private string clientFileName, OutputFileName2;
            internal OutputFormat Layout;
            Zugferd ZugferdInfo;
            PdfEncryptionOptions EncryptionSettings;
            Signature SignatureSettings;
            bool isSigned;
            internal float PageWidth2, PageHeight2, RightMarginValue, OffsetX;
            string defaultFilePrefix;
            bool previewMode;
            private static System.Collections.Generic.Dictionary<string, FontInfo> cachedFonts = new System.Collections.Generic.Dictionary<string, FontInfo>();
            internal System.IO.Stream OutputStream;
            internal OutputHandler Context;
            internal double MarginScale;
            internal bool IsRightToLeft, IsSorted;
            internal string PrinterDescription;
            internal ReportHost CurrentContext;
            internal string DocumentTitle;
            private string authorName;
            private bool isPdfOutput;
            internal string ReportTitle;
            System.Drawing.FontStyle fontStyle;
            internal System.Collections.Generic.Dictionary<int, int> FontMap;
            private bool isFontEmbedded, PrintAfterExport;
            float zoomFactor;
            internal bool ShowMargins, ShowGrid;
            private int FontSize2;
            RenderEngine pageStyle;
            private int RowHeight;
            string fontFamily;
            internal float LineHeight;
            internal string DeviceName, PrinterPort;
            CopiesMode exportOptions;
            internal DevExpress.Pdf.PdfGraphics CurrentGraphics;
            internal string FontFileName;
            internal System.Collections.Generic.List<PageLink> PageLinks2;
            internal System.Drawing.SizeF PageSize;
            private static bool? localPrinterFound;
            private static bool? bullzipInstalled;
            private LocalPrinterSettings LocalPrinter;
            internal ReportHost.DataSourceMode ExportCallback;
            /// <summary>Document properties of the generated PDF</summary>
            public PdfDocumentProperties PdfDocument;
            internal System.Collections.Generic.Dictionary<string, int> PaperSourceIndexes;
            internal string PrinterOptions;
            internal bool IsPrintable;
            internal System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<int>> PageLinks;
            internal System.Collections.Generic.List<object> PendingObjects;
            internal FontHelper FontHelper;
            private float resolutionDpi;
            private Bullzip.PdfWriter.PdfSettings pdfSettings;
            /// <summary>Native printer commands</summary>
            public Commands NativeCommands;
            internal int FirstPage;
            internal string Subject2;
            static long jobCounter = 0;
            System.Drawing.Printing.PaperSource originalPaperSource;
            internal float GetDpi()
            {
                // A negative value means the DPI has not been read yet; it is read from the
                // registry once and then cached. A setting of 0 means screen DPI, and other values
                // are limited to the range 10 to 1200. For example, 5000 becomes 1200.
                if (resolutionDpi < 0)
                {
                    resolutionDpi = 150; //default DPI is 150
                    object DPI = Microsoft.Win32.Registry.GetValue(ResourceStrings.GetString(1812807447)
                        /*@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft Dynamics NAV\80\RoleTailored Client"*/,
                        ResourceStrings.GetString(1812807471) /*@"Zoom"*/, -1);
                    if (DPI != null)
                    {
                        int result;
                        if (int.TryParse(DPI.ToString(), out result))
                        {
                            if (result < 0)
                                resolutionDpi = 150;
                            else if (result == 0) //Zoom is set to Screen DPI
                                resolutionDpi = 0;
                            else
                                resolutionDpi = System.Math.Min(System.Math.Max(result, 10), 1200); //clip to [10, 1200] interval
                        }
                    }
                }
                return resolutionDpi;
            }

            internal void AddPageReference(int rdlmCALLevel, int rdlmIdSlot, bool important)
            {
                if (!PageLinks.ContainsKey(rdlmCALLevel))
                    PageLinks.Add(rdlmCALLevel, new System.Collections.Generic.List<int>());
                // Page references are kept without duplicates for each level. Only important
                // references set HasPageLinks.
                if (!PageLinks[rdlmCALLevel].Contains(rdlmIdSlot))
                    PageLinks[rdlmCALLevel].Add(rdlmIdSlot);
                if (important)
                    HasPageLinks = true;
            }

            internal string BuildSettingsKey(string paperSource)
            {
                return paperSource + Duplex + Landscape.ToString() + DefaultPaperSize?.ToString();
            }

            internal static System.Drawing.Printing.PaperSize CreatePaperSize(string localizedName, double width, double height)
            {
                var ps = new System.Drawing.Printing.PaperSize(localizedName, (int)width, (int)height);
                // The int constructor truncates the sizes, so the exact double values are set
                // again after it.
                ps.SetExactWidth(width);
                ps.SetExactHeight(height);
                //try to guess paper kind from paper name
                var paperName = localizedName.Split(',')[0];
                foreach (System.Drawing.Printing.PaperKind kind in System.Enum.GetValues(typeof(System.Drawing.Printing.PaperKind)))
                {
                    if (string.Compare(paperName, kind.ToString(),true) == 0)
                    {
                        ps.RawKind = (int)kind;
                        break;
                    }
                }
                return ps;
            }

            static bool TryGetResolution(System.Drawing.Printing.PrinterResolution resolution, out int resX, out int resY)
            {
                resX = resolution.X;
                resY = resolution.Y;
                // If one axis is missing, the other axis's value is used for both. The resolution
                // is only valid if the result is positive.
                if (resX <= 0)
                    resX = resY;
                if (resY <= 0)
                    resY = resX;
                return resX > 0;
            }

            internal static void GetPrinterResolution(System.Drawing.Printing.PrintDocument document, out int resolutionX, out int resolutionY)
            {
                // try DefaultPageSettings.PrinterResolution first
                if (TryGetResolution(document.DefaultPageSettings.PrinterResolution, out resolutionX, out resolutionY))
                return;

                // if not supported, iterate printer resolutions for first valid resolution
                foreach (System.Drawing.Printing.PrinterResolution res in document.PrinterSettings.PrinterResolutions)
                {
                    if (TryGetResolution(res, out resolutionX, out resolutionY))
                    {
                        // The first usable resolution is stored back on the document, so later
                        // reads take the fast path. If no resolution is usable, 600 by 600 is the
                        // fallback.
                        document.DefaultPageSettings.PrinterResolution = res;
                        return;
                    }
                }

                resolutionX = 600;
                resolutionY = 600;
            }

            private PrintRangeSettings GetSettings()
            {
                // GetSettings needs ApplySettings, ApplyPdfSettings or SetPrinterName to have run
                // first.
                if (currentSettings == null)
                    throw new System.Exception(ResourceStrings.GetString(1812807491)/*@"printController not initialized. Please call initPrintController"*/);
                return currentSettings;
            }

            private void SetSettings(PrintRangeSettings PC)
            {
                currentSettings = PC;
            }

            internal void ApplySettings()
            {
                SetSettings(new PrintRangeSettings(PrinterName, Layout, ref PaperSize, DefaultPaperSize, PageHeight2, OffsetX, false));
            }

            internal void ApplyPdfSettings()
            {
                SetSettings(new PrintRangeSettings(PrinterName, Layout, ref PaperSize, DefaultPaperSize, PageHeight2, OffsetX, true));
            }

            internal void SetPrinterName(string newPrinterName)
            {
                PrinterName = newPrinterName;
                SetSettings(new PrintRangeSettings(newPrinterName, Layout, ref PaperSize, DefaultPaperSize, PageHeight2, OffsetX, false));
            }
        }
    }
}

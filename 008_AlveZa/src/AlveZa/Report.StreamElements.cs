/*
 * Defines the element records of a report's binary render stream, along with layout, printer and
 * helper types used by the report code. Each element class pairs a constructor that reads its
 * fields from a BinaryReader with a WriteBody override that writes the same fields in the same
 * order, and GetKind reports the ElementKind tag it carries. tImage is the base for the page
 * watermark and PDF elements, which either append fields after its body or reuse it unchanged.
 * DataSection indexes a section's controls by name and keeps their parent links, while the small
 * holder classes carry values and matching tests for data item lookups.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using System.Security;

namespace AlveZa
{
    public partial class Report
    {
        internal sealed partial class tHiddenInk : tBase
        {
            public override ElementKind GetKind()
            {
                return ElementKind.HiddenInk;
            }

            /// <summary>
            /// Key is written before Value, so anything that reads this element back must consume
            /// the two in that order.
            /// </summary>
            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.Key);
                writer.Write(this.Value);
            }
        }

        /// <summary>
        /// Carries one image for a control. The creating constructor always sets Cache to true, but
        /// Cache is still written and read, so a value changed after construction survives a round
        /// trip through the stream.
        /// </summary>
        [Serializable]
        internal class tImage : tBase
        {
            public string ControlId;
            public bool Cache;
            public ImageBytes Image2;
            public float RealHeight;
            public bool CanBeDisposed;
            public tImage(string controlId, ImageBytes image, float realHeight, bool canBeDisposed)
            {
                this.ControlId = controlId;
                this.Image2 = image;
                this.Cache = true;
                this.RealHeight = realHeight;
                this.CanBeDisposed = canBeDisposed;
            }

            /// <summary>
            /// Reads in exactly the order WriteBody writes: ControlId, Cache, RealHeight,
            /// CanBeDisposed, then the image bytes last, which lets derived elements append their
            /// own fields after the image.
            /// </summary>
            public tImage(BinaryReader reader)
            {
                this.ControlId = reader.ReadString();
                this.Cache = reader.ReadBoolean();
                this.RealHeight = reader.ReadSingle();
                this.CanBeDisposed = reader.ReadBoolean();
                this.Image2 = ImageBytes.Read(reader);
            }

            public override ElementKind GetKind()
            {
                return ElementKind.Image;
            }

            /// <summary>
            /// BinaryWriter.Write(string) throws ArgumentNullException on null, so ControlId must
            /// be non-null before writing; the derived watermark and PDF elements pass string.Empty
            /// here.
            /// </summary>
            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.ControlId);
                writer.Write(this.Cache);
                writer.Write(this.RealHeight);
                writer.Write(this.CanBeDisposed);
                this.Image2.Write(writer);
            }
        }


        /// <summary>
        /// Refers to an image by its number instead of holding image bytes, with the same ControlId
        /// and RealHeight fields as tImage.
        /// </summary>
        [Serializable]
        internal sealed class tImageRef : tBase
        {
            public string ControlId;
            public int ImageNo;
            public float RealHeight;
            public tImageRef(string controlId, int imageNo, float realHeight)
            {
                this.ControlId = controlId;
                this.ImageNo = imageNo;
                this.RealHeight = realHeight;
            }

            /// <summary>
            /// Stream order is ControlId, then ImageNo as a 32-bit integer, then RealHeight,
            /// matching WriteBody.
            /// </summary>
            public tImageRef(BinaryReader reader)
            {
                this.ControlId = reader.ReadString();
                this.ImageNo = reader.ReadInt32();
                this.RealHeight = reader.ReadSingle();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.ImageRef;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.ControlId);
                writer.Write(this.ImageNo);
                writer.Write(this.RealHeight);
            }
        }
        /// <summary>
        /// Marks a page break with its data item, page number, orientation flag and a flag for the
        /// final page.
        /// </summary>
        [Serializable]
        internal sealed class tNewPage : tBase
        {
            public string DataItemId;
            public int PageNo;
            public bool Landscape;
            public bool LastPage;
            public tNewPage(string dataItemId, int pageNo, bool landscape, bool lastPage)
            {
                this.DataItemId = dataItemId;
                this.PageNo = pageNo;
                this.Landscape = landscape;
                this.LastPage = lastPage;
            }

            public tNewPage(BinaryReader reader)
            {
                this.DataItemId = reader.ReadString();
                this.PageNo = reader.ReadInt32();
                this.Landscape = reader.ReadBoolean();
                this.LastPage = reader.ReadBoolean();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.NewPage;
            }

            /// <summary>
            /// DataItemId must be non-null here, because BinaryWriter.Write(string) throws on null;
            /// the two flags follow the page number as single bytes.
            /// </summary>
            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.DataItemId);
                writer.Write(this.PageNo);
                writer.Write(this.Landscape);
                writer.Write(this.LastPage);
            }
        }

        /// <summary>
        /// A watermark image tied to one page number; it reuses tImage with an empty ControlId, a
        /// NaN RealHeight and CanBeDisposed set to false.
        /// </summary>
        [Serializable]
        internal sealed class tPageWatermark : tImage
        {
            public int PageNo;
            public tPageWatermark(int pageNo, ImageBytes image) : base(string.Empty, image, float.NaN, false)
            {
                this.PageNo = pageNo;
            }

            /// <summary>
            /// The base constructor consumes the whole tImage body, image bytes included, before
            /// PageNo is read, mirroring WriteBody.
            /// </summary>
            public tPageWatermark(BinaryReader reader) : base(reader)
            {
                this.PageNo = reader.ReadInt32();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.PageWatermark;
            }

            /// <summary>
            /// Calling base.WriteBody first is what puts PageNo after the image bytes; swapping the
            /// two lines would make the reading constructor above take the wrong bytes as PageNo.
            /// </summary>
            protected override void WriteBody(BinaryWriter writer)
            {
                base.WriteBody(writer);
                writer.Write(this.PageNo);
            }
        }

        /// <summary>
        /// Holds a whole PDF as image bytes; it adds no fields and no WriteBody of its own, so its
        /// stream body is exactly tImage's.
        /// </summary>
        [Serializable]
        internal sealed class tPdf : tImage
        {
            public tPdf(ImageBytes image) : base(string.Empty, image, float.NaN, false)
            {
                // Only this creating constructor checks the content kind; the reading constructor
                // accepts whatever bytes the stream holds. A non-PDF image throws a plain
                // Exception with a looked-up message.
                if (image.ImageKind != FileSignatures.ContentKind.Pdf)
                {
                    throw new Exception(StringLookup.gp(1335224583));
                }
            }
            public tPdf(BinaryReader reader) : base(reader)
            {
            }
            public override ElementKind GetKind()
            {
                return ElementKind.Pdf;
            }
        }
        /// <summary>
        /// Built, checked and stored exactly like tPdf and differs only in the kind it reports, so
        /// code reading the stream can tell the two apart only by ElementKind.
        /// </summary>
        [Serializable]
        internal sealed class tSubPdf : tImage
        {
            public tSubPdf(ImageBytes image) : base(string.Empty, image, float.NaN, false)
            {
                if (image.ImageKind != FileSignatures.ContentKind.Pdf)
                {
                    throw new Exception(StringLookup.gp(1335224583));
                }
            }

            public tSubPdf(BinaryReader reader) : base(reader)
            {
            }

            public override ElementKind GetKind()
            {
                return ElementKind.SubPdf;
            }
        }

        /// <summary>
        /// Records a paper bin number for one page, written as two 32-bit integers, bin first and
        /// page second.
        /// </summary>
        [Serializable]
        internal sealed class tPaperSource : tBase
        {
            public int PaperBinNo;
            public int PageNo;
            public tPaperSource(int paperBinNo, int pageNo)
            {
                this.PaperBinNo = paperBinNo;
                this.PageNo = pageNo;
            }

            public tPaperSource(BinaryReader reader)
            {
                this.PaperBinNo = reader.ReadInt32();
                this.PageNo = reader.ReadInt32();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.PaperSource;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.PaperBinNo);
                writer.Write(this.PageNo);
            }
        }

        /// <summary>
        /// Refers to page PdfPageNo of stored PDF number PdfNo, placed at report page PageNo; all
        /// three travel as 32-bit integers in that order.
        /// </summary>
        [Serializable]
        internal sealed class tPdfRef : tBase
        {
            public int PdfNo;
            public int PdfPageNo;
            public int PageNo;
            public tPdfRef(int pdfNo, int pdfPageNo, int pageNo)
            {
                this.PdfNo = pdfNo;
                this.PdfPageNo = pdfPageNo;
                this.PageNo = pageNo;
            }

            public tPdfRef(BinaryReader reader)
            {
                this.PdfNo = reader.ReadInt32();
                this.PdfPageNo = reader.ReadInt32();
                this.PageNo = reader.ReadInt32();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.PdfRef;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.PdfNo);
                writer.Write(this.PdfPageNo);
                writer.Write(this.PageNo);
            }
        }
        /// <summary>
        /// Carries a single float offset; its body is just four bytes.
        /// </summary>
        [Serializable]
        internal sealed class tRowOffset : tBase
        {
            public float RowOffset;
            public tRowOffset(float rowOffset)
            {
                this.RowOffset = rowOffset;
            }

            public tRowOffset(BinaryReader reader)
            {
                this.RowOffset = reader.ReadSingle();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.RowOffset;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.RowOffset);
            }
        }

        /// <summary>
        /// A shape drawn for a control; the body is ControlId followed by two floats, RealHeight
        /// then ExtraSpace.
        /// </summary>
        [Serializable]
        internal sealed class tShape : tBase
        {
            public string ControlId;
            public float RealHeight;
            public float ExtraSpace;
            public tShape(string controlId, float realHeight, float extraSpace)
            {
                this.ControlId = controlId;
                this.RealHeight = realHeight;
                this.ExtraSpace = extraSpace;
            }

            public tShape(BinaryReader reader)
            {
                this.ControlId = reader.ReadString();
                this.RealHeight = reader.ReadSingle();
                this.ExtraSpace = reader.ReadSingle();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.Shape;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.ControlId);
                writer.Write(this.RealHeight);
                writer.Write(this.ExtraSpace);
            }
        }

        /// <summary>
        /// Opens a data item in the stream with its parent, page position and copy count.
        /// </summary>
        [Serializable]
        internal sealed class tStartDataItem : tBase
        {
            public string DataItemId;
            public string ParentDataItemId;
            public int PageNo;
            public double PageOffset;
            public int Copies;
            /// <summary>
            /// The argument order, offset before page number, differs from the stream order, where
            /// PageNo precedes PageOffset; callers pass by position, so keep the two lists straight
            /// when changing either.
            /// </summary>
            public tStartDataItem(string dataItemId, string parentDataItemId, double pageOffset, int pageNo, int copies)
            {
                this.DataItemId = dataItemId;
                this.PageOffset = pageOffset;
                this.PageNo = pageNo;
                this.ParentDataItemId = parentDataItemId;
                this.Copies = copies;
            }

            public tStartDataItem(BinaryReader reader)
            {
                this.DataItemId = reader.ReadString();
                this.ParentDataItemId = reader.ReadString();
                // A null parent is written as an empty string, so an empty string read back means
                // no parent; a parent set to string.Empty therefore also returns as null after a
                // round trip.
                if (this.ParentDataItemId == string.Empty)
                {
                    this.ParentDataItemId = null;
                }
                this.PageNo = reader.ReadInt32();
                this.PageOffset = reader.ReadDouble();
                this.Copies = reader.ReadInt32();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.StartDataItem;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.DataItemId);
                // Writing string.Empty for a null parent avoids the exception BinaryWriter throws
                // on null strings, and is what the check in the reading constructor undoes.
                writer.Write(this.ParentDataItemId == null ? string.Empty : this.ParentDataItemId);
                writer.Write(this.PageNo);
                writer.Write(this.PageOffset);
                writer.Write(this.Copies);
            }
        }
        /// <summary>
        /// Opens one section of a data item, with its position given by Where, a page offset and an
        /// optional height limit.
        /// </summary>
        [Serializable]
        internal sealed class tStartSection : tBase
        {
            public string SectionId;
            public string DataItemId;
            public string ParentDataItemId;
            public double PageOffset;
            public float MaxHeight;
            public WhereEnum Where;
            /// <summary>
            /// A caller that omits maxHeight gets 2147483648f, which is stored, written and read
            /// back as an ordinary float like any other value.
            /// </summary>
            public tStartSection(
                string dataItemId,
                string parentDataItemId,
                string sectionId,
                double pageOffset,
                WhereEnum where,
                float maxHeight = 2147483648f)
            {
                this.DataItemId = dataItemId;
                this.SectionId = sectionId;
                this.ParentDataItemId = parentDataItemId;
                this.PageOffset = pageOffset;
                this.Where = where;
                this.MaxHeight = maxHeight;
            }

            public tStartSection(BinaryReader reader)
            {
                this.DataItemId = reader.ReadString();
                this.ParentDataItemId = reader.ReadString();
                // Same null-parent convention as tStartDataItem: empty text in the stream becomes
                // null.
                if (this.ParentDataItemId == string.Empty)
                {
                    this.ParentDataItemId = null;
                }
                this.SectionId = reader.ReadString();
                this.PageOffset = reader.ReadDouble();
                // Where travels as its int value, so First is 0, Middle 1, Last 2 and Default 3;
                // reordering WhereEnum would change what existing streams mean.
                this.Where = (WhereEnum)reader.ReadInt32();
                this.MaxHeight = reader.ReadSingle();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.StartSection;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.DataItemId);
                writer.Write(this.ParentDataItemId == null ? string.Empty : this.ParentDataItemId);
                writer.Write(this.SectionId);
                writer.Write(this.PageOffset);
                writer.Write((int)this.Where);
                writer.Write(this.MaxHeight);
            }
        }
        /// <summary>
        /// Holds a control's text, a second text kept in ExcelText, its data type and optional
        /// formatting.
        /// </summary>
        [Serializable]
        internal sealed class tText : tBase
        {
            public string ControlId;
            public string DataType;
            public string Text;
            public string ExcelText;
            public ControlProperties controlFormat;
            public float RealHeight;
            public tText(string controlId, string text, string excelText, string dataType, ControlProperties format, float realHeight)
            {
                this.ControlId = controlId;
                this.DataType = dataType;
                this.controlFormat = format;
                this.Text = text;
                this.ExcelText = excelText;
                this.RealHeight = realHeight;
            }

            public tText(BinaryReader reader)
            {
                this.ControlId = reader.ReadString();
                this.DataType = reader.ReadString();
                this.Text = reader.ReadString();
                this.ExcelText = reader.ReadString();
                // The format travels as the string ControlProperties.ToString produces and is
                // rebuilt by applying that string to a fresh ControlProperties; empty text stands
                // for no format, so a format whose ToString is empty also reads back as null.
                string format = reader.ReadString();
                if (format != string.Empty)
                {
                    this.controlFormat = new ControlProperties();
                    this.controlFormat.ApplyAssignments(format);
                }
                else
                {
                    this.controlFormat = null;
                }
                this.RealHeight = reader.ReadSingle();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.Text;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                // ControlId, DataType, Text and ExcelText must all be non-null, since
                // BinaryWriter.Write(string) throws on null; only the format has a null fallback.
                writer.Write(this.ControlId);
                writer.Write(this.DataType);
                writer.Write(this.Text);
                writer.Write(this.ExcelText);
                writer.Write(this.controlFormat == null ? string.Empty : this.controlFormat.ToString());
                writer.Write(this.RealHeight);
            }
        }
        /// <summary>
        /// Carries three mode flags with message, title and icon strings, written as two booleans,
        /// a string, a boolean, then three strings.
        /// </summary>
        [Serializable]
        internal sealed class tTrialMode : tBase
        {
            public bool TrialMode;
            public bool ExperimentalMode;
            public bool NotifyMode;
            public string ExperimentalMessage;
            public string NotifyMessage;
            public string NotifyTitle;
            public string NotifyIcon;
            public tTrialMode(bool trialMode, bool experimentalMode, string experimentalMessage, bool notifyMode, string notifyMessage, string notifyTitle, string notifyIcon)
            {
                this.TrialMode = trialMode;
                this.ExperimentalMode = experimentalMode;
                this.ExperimentalMessage = experimentalMessage;
                this.NotifyMode = notifyMode;
                this.NotifyMessage = notifyMessage;
                this.NotifyTitle = notifyTitle;
                this.NotifyIcon = notifyIcon;
            }

            /// <summary>
            /// Reads in the same interleaved order as WriteBody; reading a boolean where a string
            /// was written, or the reverse, would shift every later field.
            /// </summary>
            public tTrialMode(BinaryReader reader)
            {
                this.TrialMode = reader.ReadBoolean();
                this.ExperimentalMode = reader.ReadBoolean();
                this.ExperimentalMessage = reader.ReadString();
                this.NotifyMode = reader.ReadBoolean();
                this.NotifyMessage = reader.ReadString();
                this.NotifyTitle = reader.ReadString();
                this.NotifyIcon = reader.ReadString();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.TrialMode;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.TrialMode);
                writer.Write(this.ExperimentalMode);
                writer.Write(this.ExperimentalMessage);
                writer.Write(this.NotifyMode);
                writer.Write(this.NotifyMessage);
                writer.Write(this.NotifyTitle);
                writer.Write(this.NotifyIcon);
            }
        }
        /// <summary>
        /// Holds text and image watermark settings as strings that the two Apply methods parse into
        /// a printer property set.
        /// </summary>
        [Serializable]
        internal sealed class tWatermark : tBase
        {
            public string TextWatermark;
            public string ImageWatermark;
            public tWatermark(string textWatermark, string imageWatermark)
            {
                this.TextWatermark = textWatermark;
                this.ImageWatermark = imageWatermark;
            }

            public tWatermark(BinaryReader reader)
            {
                this.TextWatermark = reader.ReadString();
                this.ImageWatermark = reader.ReadString();
            }

            public override ElementKind GetKind()
            {
                return ElementKind.Watermark;
            }

            protected override void WriteBody(BinaryWriter writer)
            {
                writer.Write(this.TextWatermark);
                writer.Write(this.ImageWatermark);
            }

            /// <summary>
            /// Always removes the entry under one looked-up key first, whether or not new text
            /// follows; then, only when TextWatermark is non-empty, it creates the property set if
            /// needed and parses the text into it. Because properties is passed by ref, a caller
            /// that passed null gets the new object back, while an empty TextWatermark leaves a
            /// null property set null.
            /// </summary>
            public void ApplyTextWatermark(ref PrinterDevice properties)
            {
                if (properties != null && properties.ContainsKey(StringLookup.gp(1335172691)))
                {
                    properties.Remove(StringLookup.gp(1335172691));
                }
                if (this.TextWatermark != string.Empty)
                {
                    if (properties == null)
                    {
                        properties = new PrinterDevice();
                    }
                    PropertiesBase.ParseInto(properties, this.TextWatermark);
                }
            }

            /// <summary>
            /// Same steps as ApplyTextWatermark, but with its own looked-up key and the
            /// ImageWatermark string.
            /// </summary>
            public void ApplyImageWatermark(ref PrinterDevice properties)
            {
                if (properties != null && properties.ContainsKey(StringLookup.gp(1335180552)))
                {
                    properties.Remove(StringLookup.gp(1335180552));
                }
                if (this.ImageWatermark != string.Empty)
                {
                    if (properties == null)
                    {
                        properties = new PrinterDevice();
                    }
                    PropertiesBase.ParseInto(properties, this.ImageWatermark);
                }
            }
        }

        /// <summary>
        /// Holds one layout section's settings and its controls. Properties is a flat, name-keyed
        /// index of every control added at any depth, while Items lists only top-level controls;
        /// nested controls hang off their parent's Children, Headers or Details lists.
        /// </summary>
        internal sealed class DataSection
        {
            /// <summary>
            /// A section as the layout declares it. A kind that names no SectionKind member gives None.
            /// </summary>
            public DataSection(string name, string kind, float offset, float height, bool normalize, bool autoSize,
                bool keepWithNext, bool measureControls, string condition, string script, bool printAtBottom,
                bool oncePerPage, string lineKey, bool printOnEveryPage, bool silent, int level)
            {
                Caption5 = name;
                // TryParse ignores case and also accepts numeric text, which IsDefined then
                // filters: "groupheader" gives GroupHeader, "3" gives Body, and "9" parses but is
                // undefined, so it becomes None, as do null and unmatched text.
                if (!Enum.TryParse(kind, true, out Kind) || !Enum.IsDefined(typeof(SectionKind), Kind))
                    Kind = SectionKind.None;
                this.offset = offset;
                // Parameters land in fields of other names: height goes to TopMargin2, normalize
                // to IsVisible, autoSize to IsRepeated, keepWithNext to IsSplit, measureControls
                // to IsCollapsed, condition to DataItemId2 and script to SectionId2.
                TopMargin2 = height;
                IsVisible = normalize;
                IsRepeated = autoSize;
                IsSplit = keepWithNext;
                IsCollapsed = measureControls;
                DataItemId2 = condition;
                SectionId2 = script;
                // Likewise printAtBottom goes to IsPrintable, oncePerPage to IsEnabled, lineKey to
                // Tooltip, printOnEveryPage to IsHidden, silent to IsLocked and level to
                // PageIndex.
                IsPrintable = printAtBottom;
                IsEnabled = oncePerPage;
                Tooltip = lineKey;
                IsHidden = printOnEveryPage;
                IsLocked = silent;
                PageIndex = level;
                Properties = new Dictionary<string, FieldMap>();
                Items = new List<FieldMap>();
            }

            /// <summary>
            /// Adds a top-level control; insert puts it before the others. A second control with the
            /// same name throws ArgumentException.
            /// </summary>
            internal void AddItem(FieldMap item, bool insert)
            {
                // Adding to Properties first means a duplicate name throws before Items changes,
                // so a failed add leaves the section as it was.
                Properties.Add(item.ControlName, item);
                if (insert)
                    Items.Insert(0, item);
                else
                    Items.Add(item);
            }

            /// <summary>
            /// Registers a nested control: its name must be unique in the whole section, not just
            /// under parent, because Properties is shared by every level. The Children list is
            /// created on first use, item gets a back-link to parent, and item is not added to
            /// Items.
            /// </summary>
            internal void AddItem(FieldMap parent, FieldMap item)
            {
                Properties.Add(item.ControlName, item);
                parent.Children = parent.Children ?? new List<FieldMap>();
                parent.Children.Add(item);
                item.Parent2 = parent;
            }

            /// <summary>The variant drawn on odd rows.</summary>
            internal void AddSecondaryItem(FieldMap parent, FieldMap item)
            {
                // Same steps as the nested AddItem, with the Headers list created on first use; a
                // duplicate name throws before the parent changes.
                Properties.Add(item.ControlName, item);
                parent.Headers = parent.Headers ?? new List<FieldMap>();
                parent.Headers.Add(item);
                item.Parent2 = parent;
            }

            /// <summary>The variant drawn on even rows.</summary>
            internal void AddAlternateItem(FieldMap parent, FieldMap item)
            {
                // Same steps again, into the Details list; the three nested methods differ only in
                // which list of the parent they fill.
                Properties.Add(item.ControlName, item);
                parent.Details = parent.Details ?? new List<FieldMap>();
                parent.Details.Add(item);
                item.Parent2 = parent;
            }

            public string Caption5;
            public SectionKind Kind;
            private float offset;
            public float TopMargin2;
            /// <summary>
            /// BottomMargin2, LeftMargin2 and RightMargin2 are not set by the constructor and start
            /// at zero; Settings starts null, as do IsMerged and IsSpanning start false.
            /// </summary>
            public float BottomMargin2;
            public float LeftMargin2;
            public float RightMargin2;
            public bool IsVisible;
            public bool IsRepeated;
            public bool IsSplit;
            public string DataItemId2;
            public string SectionId2;
            public bool IsPrintable;
            public bool IsEnabled;
            public string Tooltip;
            public Dictionary<string, FieldMap> Properties;
            public List<FieldMap> Items;
            public PrinterDevice Settings;
            public bool IsHidden;
            public bool IsLocked;
            internal bool IsMerged;
            public bool IsCollapsed;
            internal bool IsSpanning;
            internal int PageIndex;
            /// <summary>
            /// None is the constructor's fallback for unrecognised kinds; numeric kind text maps by
            /// position, so reordering members changes what such text means.
            /// </summary>
            public enum SectionKind
            {
                Header,
                TransHeader,
                GroupHeader,
                Body,
                GroupFooter,
                TransFooter,
                Footer,
                None
            }
        }

        internal enum CopiesSource
        {
            Default,
            UseDriver,
            Repeat
        }
        internal enum ImageDpi
        {
            Default,
            Dpi72,
            Dpi96,
            Dpi144,
            Dpi150,
            Dpi300,
            Dpi600,
            Dpi720,
            Dpi1200
        }

        /// <summary>
        /// Members take 0 through 10 in declaration order, while PrintOnServer is pinned at 255 and
        /// keeps that value even if members are added above it.
        /// </summary>
        internal enum OutputFormat
        {
            None,
            Excel,
            PDF,
            Word,
            Xml,
            Html,
            PdfPreview,
            PdfPrint,
            ExcelDataset,
            Xps,
            Bitmap,
            PrintOnServer = 255
        }

        internal enum RenderTarget
        {
            Default,
            GdiPlus,
            Gdi
        }

        #region Local Printing
        public enum LandscapeEnum
        {
            Default,
            Portrait,
            Landscape
        }
        internal enum LayoutTypeEnum
        {
            Default,
            Excel
        }
        /// <summary>
        /// Plain settings record with public fields only; Width and Height are bare integers whose
        /// unit is given separately by Unit, and PaperBins stays null until assigned.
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
        /// Printer description with lowercase field names; Papertray holds the tray's paper source,
        /// paper kind and units as plain ints rather than the enums LocalPrinterSettings uses.
        /// </summary>
        public class Payload
        {
            public string objectname;
            public string printername;
            public bool duplex;
            public bool color;
            public int defaultcopies;
            public Papertray papertray;

            public class Papertray
            {
                public int papersourcekind;
                public int paperkind;
                public bool landscape;
                public int units;
                public int height;
                public int width;
            }
        }

        public enum ScaleMode
        {
            Fit,
            ActualSize,
            CustomScale
        }

        public enum UnitEnum
        {
            HI,
            TI,
            IN,
            CM,
            MM,
            PC,
            PT
        }

        #endregion

        #region Delegates
        public delegate void DesignEventHandler(string Data);
        public delegate void OnCrossReferencesHandler();
        public delegate void OnInitEventHandler();
        public delegate void OnLoadRdlcEventHandler(int ReportID);
        public delegate void OnMessageEventHandler(string Operation, string Parameter, int ParameterNo);
        public delegate void OnPostEventHandler();
        public delegate void OnPrintEventHandler(Stream InStream);
        public delegate void OnPrintPreviewEventHandler(Stream InStream, bool Preview);
        public delegate void OnSelectPrinterEventHandler();
        /// <summary>
        /// GroupTotalFieldNo is optional and is 0 when a caller invokes the delegate without it.
        /// </summary>
        public delegate void OnTotalsEventHandler(string DataItemId, string Operation, int GroupTotalFieldNo = 0);
        public delegate void OnViewEventHandler(string ClientFileName, string Parameters, string ServerFileName);
        public delegate void OnWriteEventHandler(string DataItemId, string SectionId);
        public delegate void PreviewEventHandler(string Parameters, string FileName);
        public delegate void ParametersEventHandler(string Parameters);
        public delegate void SaveEventHandler(string Base64Layout);
        #endregion

        internal enum WhereEnum
        {
            First, Middle, Last,
            Default
        }

        /// <summary>
        /// A mutable box for one DataItem, so a value set through one reference is seen by every
        /// holder of the same instance.
        /// </summary>
        private sealed class DataItemHolder
        {
            public DataItem DataItem3;
        }

        private sealed class TextHolder
        {
            public string Text2;

            /// <summary>A data item whose variable name is the text.</summary>
            public bool Matches(DataItem dataItem)
            {
                // The comparison is ordinal and case-sensitive, so "Customer" does not match
                // "customer"; a null Text2 matches only a null variable name.
                return dataItem.DataItemVarName == Text2;
            }
        }

        private sealed class DataItemFilter
        {
            public DataItem DataItem2;
            public Func<DataItem, bool> Predicate;

            /// <summary>A direct child of DataItem2; with no DataItem2, a top-level data item.</summary>
            public bool Matches(DataItem dataItem)
            {
                // Parent is compared with DataItem2 through DataItem's == operator; Predicate is a
                // separate field that this method does not consult.
                return dataItem.Parent == DataItem2;
            }
        }

        /// <summary>
        /// Pairs a DataItem with a DataItemHolder, so the item and the shared box can travel
        /// together.
        /// </summary>
        private sealed class DataItemContext
        {
            public DataItem DataItem4;
            public DataItemHolder Holder;
        }

        private sealed class SectionFilter
        {
            public DataSection.SectionKind Kind;
            public Func<DataSection, bool> Predicate;
        }

        private sealed class SectionContext
        {
            public DataSection.SectionKind Kind;
        }

        /// <summary>
        /// The copies argument is stored in SectionIndex, position in Timestamp and pageNo in
        /// PageNo2, while copyIndex and watermark go to CopyIndex and Watermark2.
        /// </summary>
        private sealed class DataItemState
        {
            /// <summary>Where a data item starts in the stream, kept so that its copies can be replayed.</summary>
            public DataItemState(int copies, int copyIndex, long position, int pageNo, tWatermark watermark)
            {
                SectionIndex = copies;
                CopyIndex = copyIndex;
                Timestamp = position;
                PageNo2 = pageNo;
                Watermark2 = watermark;
            }

            public long Timestamp;
            public int PageNo2;
            public int SectionIndex;
            public int CopyIndex;
            public tWatermark Watermark2;
        }

        /// <summary>
        /// Bundles a control's text, bounds, properties, height and source XML node; the node is
        /// held by reference, not copied.
        /// </summary>
        internal sealed class ControlInfo
        {
            public ControlInfo(string text, RectangleF bounds, PrinterDevice properties, float height, XmlNode node)
            {
                Text4 = text;
                Bounds = bounds;
                Properties = properties;
                Height2 = height;
                Node = node;
            }

            public RectangleF Bounds;
            public string Text4;
            public float Height2;
            public PrinterDevice Properties;
            public XmlNode Node;
        }

        /// <summary>
        /// The constructor stores imageNo in EndPage and pageCount in StartPage.
        /// </summary>
        internal sealed class ImageRef
        {
            /// <summary>The image's number in the stream and its page count.</summary>
            internal ImageRef(int imageNo, int pageCount)
            {
                EndPage = imageNo;
                StartPage = pageCount;
            }

            internal int StartPage;
            internal int EndPage;
        }

        /// <summary>
        /// Keeps the list it is given rather than a copy, so controls the caller adds to that list
        /// later also appear in the group.
        /// </summary>
        internal sealed class ControlGroup
        {
            public ControlGroup(string name, PrinterDevice properties, List<ControlInfo> controls, float height)
            {
                Name4 = name;
                Properties = properties;
                Controls = controls;
                Height3 = height;
            }

            public string Name4;
            public PrinterDevice Properties;
            public List<ControlInfo> Controls;
            public float Height3;
        }
    }
    /// <summary>
    /// Adds no members; each constructor passes its arguments straight to the matching Report
    /// constructor, and the parameterless one runs Report's parameterless constructor.
    /// </summary>
    public class Report_8_3_0_2873 : Report
    {
        public Report_8_3_0_2873(string ObjectId, int LanguageId, string SerialNumber, string UserId, string CompanyName) : base(ObjectId, LanguageId, SerialNumber, UserId, CompanyName) { }
        public Report_8_3_0_2873(string reportDefinition) : base(reportDefinition) { }
        public Report_8_3_0_2873() { }
    }
}

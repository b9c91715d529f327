// Stand-in for DevExpress.Pdf: PdfDocument, PdfPage and their collections, annotations and file attachments.
// A document is a PDFsharp document held open for modification; since PDFsharp saves a document only once,
// every save takes the bytes and opens them again, and the page objects are moved onto the new pages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Advanced;
using PS = PdfSharp.Pdf;

namespace DevExpress.Pdf
{
    public class PdfDocument
    {
        private readonly List<PdfPage> pages = new List<PdfPage>();
        private int changeCount;
        private int snapshotChange = -1;
        private byte[] snapshot;
        private PdfSharp.Pdf.PdfDocument importView;
        private int importChange = -1;
        private PdfSharp.Drawing.XPdfForm form;
        private int formChange = -1;

        internal PdfDocument(PdfCompatibilityOptions options) : this(new PdfSharp.Pdf.PdfDocument())
        {
            Compatibility = options?.Compatibility ?? PdfCompatibility.Pdf;
        }

        internal PdfDocument(PdfSharp.Pdf.PdfDocument native)
        {
            Bind(native);
            Pages = new PdfPageCollection(this);
        }

        internal PdfSharp.Pdf.PdfDocument Native { get; private set; }
        internal PdfCompatibility Compatibility { get; set; } = PdfCompatibility.Pdf;
        internal List<PdfPage> PageList => pages;

        public PdfPageCollection Pages { get; }

        public string Title { get => Native.Info.Title; set => Native.Info.Title = value ?? string.Empty; }
        public string Author { get => Native.Info.Author; set => Native.Info.Author = value ?? string.Empty; }
        public string Subject { get => Native.Info.Subject; set => Native.Info.Subject = value ?? string.Empty; }
        public string Keywords { get => Native.Info.Keywords; set => Native.Info.Keywords = value ?? string.Empty; }
        public string Creator { get => Native.Info.Creator; set => Native.Info.Creator = value ?? string.Empty; }
        public string Producer { get => Native.Info.Producer; set => Native.Info.Elements.SetString("/Producer", value ?? string.Empty); }

        public DateTimeOffset? CreationDate
        {
            get => Native.Info.Elements.ContainsKey("/CreationDate") ? new DateTimeOffset(Native.Info.CreationDate) : (DateTimeOffset?)null;
            set { if (value.HasValue) Native.Info.CreationDate = value.Value.LocalDateTime; }
        }

        public IEnumerable<PdfFileAttachment> FileAttachments => Attachments.Read(Native);

        /// <summary>
        /// Embeds the invoice XML as the PDF/A-3 alternative representation of the document, under the file
        /// name the version uses, and marks the document for PDF/A-3 output.
        /// </summary>
        public void AttachZugferdInvoice(byte[] data, PdfZugferdVersion version, PdfZugferdConformanceLevel conformanceLevel)
        {
            var fileName = conformanceLevel == PdfZugferdConformanceLevel.XRechnung ? "xrechnung.xml"
                : version == PdfZugferdVersion.Version1_0 ? "ZUGFeRD-invoice.xml" : "factur-x.xml";
            Attachments.Add(Native, new PdfFileAttachment
            {
                FileName = fileName,
                Data = data,
                MimeType = "text/xml",
                Description = "Invoice " + conformanceLevel,
                CreationDate = DateTimeOffset.Now,
                Relationship = version == PdfZugferdVersion.Version1_0 ? PdfAssociatedFileRelationship.Alternative : PdfAssociatedFileRelationship.Data
            });
            Invoice = new InvoiceInfo { FileName = fileName, Version = version, Level = conformanceLevel };
            Compatibility = PdfCompatibility.PdfA3b;
            Touch();
        }

        internal InvoiceInfo Invoice { get; private set; }

        internal void AttachFile(PdfFileAttachment attachment)
        {
            Attachments.Add(Native, attachment);
            Touch();
        }

        internal void Touch() => changeCount++;

        private void Bind(PdfSharp.Pdf.PdfDocument native)
        {
            Native = native;
            Native.Options.CompressContentStreams = true;
            for (int i = 0; i < pages.Count; i++)
                pages[i].Native = native.Pages[i];
        }

        internal static PdfDocument Load(byte[] bytes)
        {
            var native = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            var doc = new PdfDocument(native);
            foreach (PdfSharp.Pdf.PdfPage p in native.Pages)
                doc.pages.Add(new PdfPage(doc, p));
            doc.snapshot = bytes;
            doc.snapshotChange = 0;
            return doc;
        }

        /// <summary>The document as PDF bytes (the document stays usable afterwards).</summary>
        internal byte[] ToBytes()
        {
            if (snapshot != null && snapshotChange == changeCount)
                return snapshot;
            var ms = new MemoryStream();
            Native.Save(ms, false);
            var bytes = ms.ToArray();
            Bind(PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify));
            snapshot = bytes;
            snapshotChange = changeCount;
            return bytes;
        }

        /// <summary>A read-only copy whose pages PDFsharp can import into another document.</summary>
        internal PdfSharp.Pdf.PdfDocument ImportView()
        {
            if (importView == null || importChange != changeCount)
            {
                var bytes = ToBytes();
                importView = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
                importChange = changeCount;
            }
            return importView;
        }

        /// <summary>The document as a form that can be drawn onto another page.</summary>
        internal PdfSharp.Drawing.XPdfForm Form()
        {
            if (form == null || formChange != changeCount)
            {
                form = PdfSharp.Drawing.XPdfForm.FromStream(new MemoryStream(ToBytes()));
                formChange = changeCount;
            }
            return form;
        }

        /// <summary>
        /// Writes the document with the save options: PDF/A output (with the invoice metadata when an invoice
        /// is attached), then encryption, then the signature.
        /// </summary>
        internal void Save(Stream target, PdfSaveOptions options)
        {
            var bytes = ToBytes();
            bool pdfA = Compatibility != PdfCompatibility.Pdf;
            if (!pdfA && options?.EncryptionOptions == null && options?.Signature == null)
            {
                target.Write(bytes, 0, bytes.Length);
                return;
            }
            var copy = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            // A file that is PDF/A already (its output intent is there) keeps its PDF/A parts; PDFsharp
            // cannot add them a second time.
            if (pdfA && !copy.Internals.Catalog.Elements.ContainsKey("/OutputIntents"))
                copy.SetPdfA();
            options?.EncryptionOptions?.ApplyTo(copy);
            if (options?.Signature != null)
                options.Signature.ApplyTo(copy);
            var output = new MemoryStream();
            copy.Save(output, false);
            var result = output.ToArray();
            // PDFsharp writes its own XMP metadata on every save. A plain PDF/A file gets the part, the
            // conformance and the invoice description through an incremental update; an encrypted or signed
            // file keeps PDFsharp's metadata, since the update would have to be encrypted or would break the signature.
            if (pdfA && options?.EncryptionOptions == null && options?.Signature == null)
                result = UpdateMetadata(result);
            target.Write(result, 0, result.Length);
        }

        private byte[] UpdateMetadata(byte[] pdf)
        {
            var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            var catalog = doc.Internals.Catalog;
            var meta = catalog.Elements.GetDictionary("/Metadata");
            var trailerRoot = catalog.Reference;
            if (meta?.Stream == null || meta.Reference == null || trailerRoot == null)
                return pdf;
            var xmp = Encoding.UTF8.GetString(meta.Stream.UnfilteredValue);
            var part = Compatibility == PdfCompatibility.PdfA1b ? "1" : Compatibility == PdfCompatibility.PdfA2b ? "2" : "3";
            xmp = System.Text.RegularExpressions.Regex.Replace(xmp, "<pdfaid:part>[^<]*</pdfaid:part>", "<pdfaid:part>" + part + "</pdfaid:part>");
            xmp = System.Text.RegularExpressions.Regex.Replace(xmp, "<pdfaid:conformance>[^<]*</pdfaid:conformance>", "<pdfaid:conformance>B</pdfaid:conformance>");
            if (Invoice != null)
            {
                var version = Invoice.Version == PdfZugferdVersion.Version1_0 ? "1.0" : Invoice.Version == PdfZugferdVersion.Version2_0 ? "2.0" : Invoice.Version == PdfZugferdVersion.Version2_1 ? "2.1" : "2.3";
                var ns = Invoice.Version == PdfZugferdVersion.Version1_0 ? "urn:ferd:pdfa:CrossIndustryDocument:invoice:1p0#" : "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";
                var level = Invoice.Level == PdfZugferdConformanceLevel.EN16931 ? "EN 16931" : Invoice.Level.ToString().ToUpperInvariant();
                var fx = string.Format("<rdf:Description rdf:about=\"\" xmlns:fx=\"{0}\"><fx:DocumentType>INVOICE</fx:DocumentType><fx:DocumentFileName>{1}</fx:DocumentFileName><fx:Version>{2}</fx:Version><fx:ConformanceLevel>{3}</fx:ConformanceLevel></rdf:Description>\n",
                    ns, Invoice.FileName, version, level);
                int at = xmp.LastIndexOf("</rdf:RDF>", StringComparison.Ordinal);
                if (at >= 0)
                    xmp = xmp.Insert(at, fx);
            }
            var latin = Encoding.GetEncoding("ISO-8859-1");
            var text = latin.GetString(pdf);
            int startxref = text.LastIndexOf("startxref", StringComparison.Ordinal);
            var prev = text.Substring(startxref + 9).Trim().Split(new[] { '\r', '\n' })[0].Trim();
            int trailerAt = text.LastIndexOf("trailer", StringComparison.Ordinal);
            var trailer = trailerAt < 0 ? string.Empty : text.Substring(trailerAt, startxref - trailerAt);
            string Entry(string pattern) { var m = System.Text.RegularExpressions.Regex.Match(trailer, pattern); return m.Success ? m.Value : string.Empty; }
            var data = Encoding.UTF8.GetBytes(xmp);
            int number = meta.Reference.ObjectNumber;
            var update = new MemoryStream();
            update.Write(pdf, 0, pdf.Length);
            void Write(string s) { var b = latin.GetBytes(s); update.Write(b, 0, b.Length); }
            Write("\n");
            long offset = update.Length;
            Write(number + " 0 obj\n<</Type/Metadata/Subtype/XML/Length " + data.Length + ">>\nstream\n");
            update.Write(data, 0, data.Length);
            Write("\nendstream\nendobj\n");
            long xref = update.Length;
            Write("xref\n0 1\n0000000000 65535 f\r\n" + number + " 1\n" + offset.ToString("D10") + " 00000 n\r\n");
            Write("trailer\n<<" + Entry(@"/Size\s*\d+") + " /Root " + trailerRoot.ObjectNumber + " " + trailerRoot.GenerationNumber + " R " +
                Entry(@"/Info\s*\d+\s+\d+\s+R") + " " + Entry(@"/ID\s*\[[^\]]*\]") + " /Prev " + prev + ">>\nstartxref\n" + xref + "\n%%EOF\n");
            return update.ToArray();
        }

        internal class InvoiceInfo
        {
            public string FileName;
            public PdfZugferdVersion Version;
            public PdfZugferdConformanceLevel Level;
        }
    }

    public class PdfPageCollection : IEnumerable<PdfPage>
    {
        private readonly PdfDocument document;

        internal PdfPageCollection(PdfDocument document) { this.document = document; }

        public int Count => document.PageList.Count;

        public PdfPage this[int index] => document.PageList[index];

        /// <summary>Adds a copy of a page of another document at the end.</summary>
        public void Add(PdfPage page) => Insert(Count, page);

        /// <summary>Puts a copy of a page of another document at the index.</summary>
        public void Insert(int index, PdfPage page)
        {
            var source = page.Document.ImportView().Pages[page.Index];
            var added = document.Native.InsertPage(index, source);
            document.PageList.Insert(index, new PdfPage(document, added));
            document.Touch();
        }

        public void RemoveAt(int index)
        {
            document.Native.Pages.RemoveAt(index);
            document.PageList.RemoveAt(index);
            document.Touch();
        }

        internal PdfPage AddNew(PdfRectangle mediaBox)
        {
            var page = document.Native.AddPage();
            page.MediaBox = mediaBox.ToNative();
            var result = new PdfPage(document, page);
            document.PageList.Add(result);
            document.Touch();
            return result;
        }

        public IEnumerator<PdfPage> GetEnumerator() => document.PageList.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfPage
    {
        internal PdfPage(PdfDocument document, PdfSharp.Pdf.PdfPage native)
        {
            Document = document;
            Native = native;
        }

        internal PdfDocument Document { get; }
        internal PdfSharp.Pdf.PdfPage Native { get; set; }
        internal int Index => Document.PageList.IndexOf(this);

        public PdfRectangle MediaBox => PdfRectangle.From(Native.MediaBox);

        public PdfRectangle CropBox => Native.HasCropBox ? PdfRectangle.From(Native.CropBox) : MediaBox;

        /// <summary>The bleed box, or the crop box (or else the media box) where the page names none.</summary>
        public PdfRectangle BleedBox => Native.HasBleedBox ? PdfRectangle.From(Native.BleedBox) : CropBox;

        public int Rotate
        {
            get => Native.Elements.GetInteger("/Rotate");
            set { Native.Elements.SetInteger("/Rotate", value); Document.Touch(); }
        }

        public IList<PdfAnnotation> Annotations => PdfAnnotation.Read(Native);

        /// <summary>Moves the page content by dx, dy points.</summary>
        public void OffsetContent(double dx, double dy) => Transform(1, 0, 0, 1, dx, dy);

        /// <summary>Scales the page content about the page origin.</summary>
        public void ScaleContent(double sx, double sy) => Transform(sx, 0, 0, sy, 0, 0);

        /// <summary>Turns the page content about (x, y) by the angle in degrees, counter-clockwise.</summary>
        public void RotateContent(double x, double y, double degree)
        {
            double a = degree * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
            Transform(c, s, -s, c, x - c * x + s * y, y - s * x - c * y);
        }

        /// <summary>Gives the page a new box and moves the content so it keeps its place at the chosen sides.</summary>
        public void Resize(PdfRectangle newSize, PdfContentHorizontalAlignment horizontalAlignment, PdfContentVerticalAlignment verticalAlignment)
        {
            var old = BleedBox;
            double dx = horizontalAlignment == PdfContentHorizontalAlignment.Left ? newSize.Left - old.Left
                : horizontalAlignment == PdfContentHorizontalAlignment.Right ? newSize.Right - old.Right
                : (newSize.Left + newSize.Width / 2) - (old.Left + old.Width / 2);
            double dy = verticalAlignment == PdfContentVerticalAlignment.Bottom ? newSize.Bottom - old.Bottom
                : verticalAlignment == PdfContentVerticalAlignment.Top ? newSize.Top - old.Top
                : (newSize.Bottom + newSize.Height / 2) - (old.Bottom + old.Height / 2);
            if (dx != 0 || dy != 0)
                OffsetContent(dx, dy);
            var box = newSize.ToNative();
            Native.MediaBox = box;
            foreach (var key in new[] { "/CropBox", "/BleedBox", "/TrimBox", "/ArtBox" })
                Native.Elements.Remove(key);
            Document.Touch();
        }

        /// <summary>Wraps the content stream in "q [matrix] cm ... Q"; the newest transform is the outermost.</summary>
        private void Transform(double a, double b, double c, double d, double e, double f)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var head = Native.Contents.PrependContent();
            head.CreateStream(Encoding.ASCII.GetBytes(string.Format(ci, "q {0:0.#####} {1:0.#####} {2:0.#####} {3:0.#####} {4:0.####} {5:0.####} cm\n", a, b, c, d, e, f)));
            var tail = Native.Contents.AppendContent();
            tail.CreateStream(Encoding.ASCII.GetBytes("\nQ\n"));
            Document.Touch();
        }
    }

    public abstract class PdfAction { }

    public class PdfUriAction : PdfAction
    {
        internal PdfUriAction(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class PdfAnnotation
    {
        internal PdfAnnotation(PdfRectangle rect) { Rect = rect; }

        public PdfRectangle Rect { get; }

        internal static IList<PdfAnnotation> Read(PdfSharp.Pdf.PdfPage page)
        {
            var result = new List<PdfAnnotation>();
            var annots = page.Elements.GetArray("/Annots");
            if (annots == null)
                return result;
            for (int i = 0; i < annots.Elements.Count; i++)
            {
                var a = annots.Elements.GetDictionary(i);
                var r = a?.Elements.GetArray("/Rect");
                if (r == null || r.Elements.Count < 4)
                    continue;
                var rect = new PdfRectangle(r.Elements.GetReal(0), r.Elements.GetReal(1), r.Elements.GetReal(2), r.Elements.GetReal(3));
                if (a.Elements.GetName("/Subtype") == "/Link")
                {
                    var action = a.Elements.GetDictionary("/A");
                    PdfAction pdfAction = null;
                    if (action != null && action.Elements.GetName("/S") == "/URI")
                        pdfAction = new PdfUriAction(action.Elements.GetString("/URI"));
                    result.Add(new PdfLinkAnnotation(rect, pdfAction));
                }
                else
                    result.Add(new PdfAnnotation(rect));
            }
            return result;
        }
    }

    public class PdfLinkAnnotation : PdfAnnotation
    {
        internal PdfLinkAnnotation(PdfRectangle rect, PdfAction action) : base(rect) { Action = action; }
        public PdfAction Action { get; }
    }

    /// <summary>Reads and writes the embedded files of a document (the /EmbeddedFiles name tree and the /AF array).</summary>
    internal static class Attachments
    {
        internal static List<PdfFileAttachment> Read(PdfSharp.Pdf.PdfDocument doc)
        {
            var result = new List<PdfFileAttachment>();
            var names = doc.Internals.Catalog.Elements.GetDictionary("/Names")?.Elements.GetDictionary("/EmbeddedFiles");
            if (names != null)
                ReadTree(names, result);
            return result;
        }

        private static void ReadTree(PS.PdfDictionary node, List<PdfFileAttachment> result)
        {
            var kids = node.Elements.GetArray("/Kids");
            if (kids != null)
                for (int i = 0; i < kids.Elements.Count; i++)
                    ReadTree(kids.Elements.GetDictionary(i), result);
            var list = node.Elements.GetArray("/Names");
            if (list == null)
                return;
            for (int i = 0; i + 1 < list.Elements.Count; i += 2)
            {
                var spec = list.Elements.GetDictionary(i + 1);
                var file = spec?.Elements.GetDictionary("/EF")?.Elements.GetDictionary("/F");
                if (file?.Stream == null)
                    continue;
                var attachment = new PdfFileAttachment
                {
                    FileName = spec.Elements.GetString("/UF") is string uf && uf.Length > 0 ? uf : spec.Elements.GetString("/F"),
                    Description = spec.Elements.GetString("/Desc"),
                    Data = file.Stream.UnfilteredValue
                };
                if (Enum.TryParse(spec.Elements.GetName("/AFRelationship").TrimStart('/'), out PdfAssociatedFileRelationship relationship))
                    attachment.Relationship = relationship;
                var created = file.Elements.GetDictionary("/Params")?.Elements.GetDateTime("/CreationDate", DateTime.MinValue);
                if (created.HasValue && created.Value != DateTime.MinValue)
                    attachment.CreationDate = new DateTimeOffset(created.Value);
                result.Add(attachment);
            }
        }

        internal static void Add(PdfSharp.Pdf.PdfDocument doc, PdfFileAttachment attachment)
        {
            var data = attachment.Data ?? new byte[0];
            var file = new PS.PdfDictionary(doc);
            file.Elements.SetName("/Type", "/EmbeddedFile");
            file.Elements.SetName("/Subtype", "/" + (attachment.MimeType ?? MimeOf(attachment.FileName)).Replace("/", "#2F"));
            var param = new PS.PdfDictionary(doc);
            param.Elements.SetInteger("/Size", data.Length);
            param.Elements.SetDateTime("/CreationDate", (attachment.CreationDate ?? DateTimeOffset.Now).LocalDateTime);
            param.Elements.SetDateTime("/ModDate", (attachment.ModificationDate ?? attachment.CreationDate ?? DateTimeOffset.Now).LocalDateTime);
            file.Elements["/Params"] = param;
            file.CreateStream(data);
            doc.Internals.AddObject(file);

            var ef = new PS.PdfDictionary(doc);
            ef.Elements["/F"] = file.Reference;
            ef.Elements["/UF"] = file.Reference;
            var spec = new PS.PdfDictionary(doc);
            spec.Elements.SetName("/Type", "/Filespec");
            spec.Elements.SetString("/F", attachment.FileName ?? "attachment");
            spec.Elements.SetString("/UF", attachment.FileName ?? "attachment");
            if (attachment.Description != null)
                spec.Elements.SetString("/Desc", attachment.Description);
            spec.Elements.SetName("/AFRelationship", "/" + attachment.Relationship);
            spec.Elements["/EF"] = ef;
            doc.Internals.AddObject(spec);

            var catalog = doc.Internals.Catalog;
            var namesDict = catalog.Elements.GetDictionary("/Names");
            if (namesDict == null)
            {
                namesDict = new PS.PdfDictionary(doc);
                catalog.Elements["/Names"] = namesDict;
            }
            var tree = namesDict.Elements.GetDictionary("/EmbeddedFiles");
            if (tree == null)
            {
                tree = new PS.PdfDictionary(doc);
                doc.Internals.AddObject(tree);
                namesDict.Elements["/EmbeddedFiles"] = tree.Reference;
            }
            var list = tree.Elements.GetArray("/Names");
            if (list == null)
            {
                list = new PS.PdfArray(doc);
                tree.Elements["/Names"] = list;
            }
            // Names in a name tree are kept sorted; a file of the same name is replaced.
            var name = attachment.FileName ?? "attachment";
            int at = 0;
            for (; at + 1 < list.Elements.Count; at += 2)
            {
                int cmp = string.CompareOrdinal(list.Elements.GetString(at), name);
                if (cmp == 0)
                {
                    list.Elements.RemoveAt(at);
                    list.Elements.RemoveAt(at);
                    break;
                }
                if (cmp > 0)
                    break;
            }
            list.Elements.Insert(at, new PS.PdfString(name));
            list.Elements.Insert(at + 1, spec.Reference);

            var af = catalog.Elements.GetArray("/AF");
            if (af == null)
            {
                af = new PS.PdfArray(doc);
                catalog.Elements["/AF"] = af;
            }
            af.Elements.Add(spec.Reference);
        }

        private static string MimeOf(string fileName)
        {
            switch (Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant())
            {
                case ".xml": return "text/xml";
                case ".txt":
                case ".ini": return "text/plain";
                case ".pdf": return "application/pdf";
                case ".json": return "application/json";
                default: return "application/octet-stream";
            }
        }
    }
}

// Stand-in for the DevExpress.Pdf internals the engine reaches (DevExpress.Pdf.Drawing / DevExpress.Pdf.Native):
// a loaded document's state and facade, the reader, and the GDI+ page interpreter used to draw a PDF page
// into a bitmap.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DevExpress.Pdf.Native;

namespace DevExpress.Pdf.Native
{
    public class PdfProcessingBackend
    {
        public PdfProcessingBackend(object options) { }
    }

    public static class PdfDocumentReader
    {
        public static PdfDocument Read(Stream stream, bool detachStream, object options) => PdfDocument.Load(PdfDocumentProcessor.ReadAll(stream));
    }
}

namespace DevExpress.Pdf.Drawing
{
    public class PdfDocumentState
    {
        public PdfDocumentState(PdfDocument document, PdfProcessingBackend backend)
        {
            Document = document;
            DocumentFacade = new PdfDocumentFacade(document);
        }

        public PdfDocument Document { get; }
        public PdfDocumentFacade DocumentFacade { get; }
        public int PageCount => Document.Pages.Count;
    }

    public enum PdfAnnotationType { Link, Text, Widget, FreeText, Stamp, Popup, Other }

    public class PdfAnnotationFacade
    {
        internal PdfAnnotationFacade(int pageNumber, PdfAnnotationType type, string name, PdfRectangle rectangle)
        {
            PageNumber = pageNumber;
            Type = type;
            Name = name;
            Rectangle = rectangle;
        }

        public int PageNumber { get; }
        public PdfAnnotationType Type { get; }
        public string Name { get; }
        public PdfRectangle Rectangle { get; }
    }

    public class PdfDocumentFacade
    {
        private readonly PdfDocument document;

        internal PdfDocumentFacade(PdfDocument document) { this.document = document; }

        /// <summary>
        /// Puts the normal appearance of each annotation the filter picks into the page content and removes
        /// the annotation, so the appearance is drawn wherever the page content is.
        /// </summary>
        public void FlattenAnnotations(Func<PdfAnnotationFacade, bool> filter)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            for (int p = 0; p < document.Pages.Count; p++)
            {
                var page = document.Pages[p].Native;
                var annots = page.Elements.GetArray("/Annots");
                if (annots == null)
                    continue;
                for (int i = annots.Elements.Count - 1; i >= 0; i--)
                {
                    var a = annots.Elements.GetDictionary(i);
                    var r = a?.Elements.GetArray("/Rect");
                    if (r == null || r.Elements.Count < 4)
                        continue;
                    var rect = new PdfRectangle(r.Elements.GetReal(0), r.Elements.GetReal(1), r.Elements.GetReal(2), r.Elements.GetReal(3));
                    var subtype = a.Elements.GetName("/Subtype").TrimStart('/');
                    var type = Enum.TryParse(subtype, out PdfAnnotationType t) ? t : PdfAnnotationType.Other;
                    if (filter != null && !filter(new PdfAnnotationFacade(p + 1, type, a.Elements.GetString("/NM"), rect)))
                        continue;
                    var appearance = a.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
                    if (appearance?.Stream != null && appearance.Elements.GetName("/Subtype") == "/Form")
                    {
                        var bbox = appearance.Elements.GetArray("/BBox");
                        double bx = 0, by = 0, bw = rect.Width, bh = rect.Height;
                        if (bbox != null && bbox.Elements.Count == 4)
                        {
                            bx = Math.Min(bbox.Elements.GetReal(0), bbox.Elements.GetReal(2));
                            by = Math.Min(bbox.Elements.GetReal(1), bbox.Elements.GetReal(3));
                            bw = Math.Abs(bbox.Elements.GetReal(2) - bbox.Elements.GetReal(0));
                            bh = Math.Abs(bbox.Elements.GetReal(3) - bbox.Elements.GetReal(1));
                        }
                        double sx = bw > 0 ? rect.Width / bw : 1, sy = bh > 0 ? rect.Height / bh : 1;
                        var resources = page.Elements.GetDictionary("/Resources");
                        if (resources == null)
                        {
                            resources = new PdfSharp.Pdf.PdfDictionary(page.Owner);
                            page.Elements["/Resources"] = resources;
                        }
                        var xobjects = resources.Elements.GetDictionary("/XObject");
                        if (xobjects == null)
                        {
                            xobjects = new PdfSharp.Pdf.PdfDictionary(page.Owner);
                            resources.Elements["/XObject"] = xobjects;
                        }
                        var name = "/FlatAnnot" + p + "_" + i;
                        xobjects.Elements[name] = appearance.Reference ?? (PdfSharp.Pdf.PdfItem)appearance;
                        var content = page.Contents.AppendContent();
                        content.CreateStream(System.Text.Encoding.ASCII.GetBytes(string.Format(ci, "\nq {0:0.#####} 0 0 {1:0.#####} {2:0.####} {3:0.####} cm {4} Do Q\n",
                            sx, sy, rect.Left - bx * sx, rect.Bottom - by * sy, name)));
                    }
                    annots.Elements.RemoveAt(i);
                    document.Touch();
                }
            }
        }
    }

    public class PdfGDIRenderingContext
    {
        public PdfGDIRenderingContext(long memoryLimit) { MemoryLimit = memoryLimit; }
        public long MemoryLimit { get; }
    }

    /// <summary>Draws one page onto GDI+ graphics: scale is pixels per point, location the top left corner in pixels.</summary>
    public class PdfViewerCommandInterpreter : IDisposable
    {
        private readonly PdfPage page;
        private readonly Graphics graphics;
        private readonly float scale;
        private readonly PointF location;

        public PdfViewerCommandInterpreter(PdfGDIRenderingContext context, PdfPage page, int rotationAngle, Graphics graphics, float scale, PointF location, bool printing, object parameters)
        {
            this.page = page;
            this.graphics = graphics;
            this.scale = scale;
            this.location = location;
        }

        public void DrawContent() => PageRenderer.Draw(page.Document.ToBytes(), page.Index, graphics, scale, location);

        public void Dispose() { }
    }
}

using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace AlveZa.PdfUaTagging
{
    internal enum PdfUaTagKind
    {
        Paragraph,
        H1,
        H2,
        H3,
        H4,
        H5,
        H6,
        Figure,
        TableHeaderCell,
        TableCell
    }

    /// <summary>
    /// One tagged area of a page, in PDF points counted from the bottom-left of the page.
    /// Table cells carry the names of their table and row, so that cells group into rows.
    /// </summary>
    internal sealed class PdfUaTagRegion
    {
        internal PdfUaTagRegion(int page, RectangleF bounds, PdfUaTagKind kind, string description)
        {
            Page = page;
            Bounds = bounds;
            Kind = kind;
            Description = description;
        }

        internal int Page { get; }
        internal RectangleF Bounds { get; }
        internal PdfUaTagKind Kind { get; }
        internal string Description { get; }
        internal string TableName { get; private set; }
        internal string RowName { get; private set; }
        internal bool HasUnderline { get; set; }
        internal bool HasStrikeout { get; set; }

        /// <summary>Cells of a table's first row are its header cells.</summary>
        internal static PdfUaTagRegion ForTableCell(int page, RectangleF bounds, string tableName, string rowName, bool isFirstRow)
        {
            return new PdfUaTagRegion(page, bounds, isFirstRow ? PdfUaTagKind.TableHeaderCell : PdfUaTagKind.TableCell, null)
            {
                TableName = tableName,
                RowName = rowName
            };
        }
    }

    /// <summary>
    /// Gives a finished PDF the document-level parts of PDF/UA: title shown in the window,
    /// language, the Marked flag, and a structure tree with one element per tagged region in
    /// page order (tables as Table/TR/TH|TD). Regions carry their page and box as attributes;
    /// page content is not changed.
    /// </summary>
    internal static class PdfUaTagger
    {
        internal static byte[] ApplyBaseline(byte[] pdf, string title, string language, List<PdfUaTagRegion> regions)
        {
            using (var input = new MemoryStream(pdf))
            using (var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
            {
                var catalog = document.Internals.Catalog;
                if (!string.IsNullOrEmpty(title))
                    document.Info.Title = title;
                if (!string.IsNullOrEmpty(language))
                    catalog.Elements.SetString("/Lang", language);
                var markInfo = new PdfDictionary(document);
                markInfo.Elements.SetBoolean("/Marked", true);
                catalog.Elements["/MarkInfo"] = markInfo;
                var viewerPreferences = new PdfDictionary(document);
                viewerPreferences.Elements.SetBoolean("/DisplayDocTitle", true);
                catalog.Elements["/ViewerPreferences"] = viewerPreferences;

                var root = NewElement(document, "/StructTreeRoot", null);
                var top = NewElement(document, "/StructElem", "/Document");
                top.Elements["/P"] = root.Reference;
                var topKids = new PdfArray(document);
                top.Elements["/K"] = topKids;
                root.Elements["/K"] = top.Reference;

                PdfDictionary table = null, row = null;
                string tableName = null, rowName = null;
                foreach (var region in (regions ?? new List<PdfUaTagRegion>()).OrderBy(r => r.Page))
                {
                    if (region.Page < 1 || region.Page > document.PageCount)
                        continue;
                    var parent = top;
                    if (region.TableName != null)
                    {
                        if (table == null || tableName != region.TableName)
                        {
                            table = AddChild(document, top, "/Table");
                            tableName = region.TableName;
                            row = null;
                        }
                        if (row == null || rowName != region.RowName)
                        {
                            row = AddChild(document, table, "/TR");
                            rowName = region.RowName;
                        }
                        parent = row;
                    }
                    else
                        table = row = null;

                    var element = AddChild(document, parent, TagName(region.Kind));
                    element.Elements["/Pg"] = document.Pages[region.Page - 1].Reference;
                    if (!string.IsNullOrEmpty(region.Description))
                        element.Elements.SetString("/Alt", region.Description);
                    var layout = new PdfDictionary(document);
                    layout.Elements.SetName("/O", "/Layout");
                    var box = new PdfArray(document);
                    foreach (var value in new[] { region.Bounds.Left, region.Bounds.Top, region.Bounds.Right, region.Bounds.Bottom })
                        box.Elements.Add(new PdfReal(value));
                    layout.Elements["/BBox"] = box;
                    if (region.HasUnderline || region.HasStrikeout)
                        layout.Elements.SetName("/TextDecorationType", region.HasUnderline ? "/Underline" : "/LineThrough");
                    element.Elements["/A"] = layout;
                }
                catalog.Elements["/StructTreeRoot"] = root.Reference;

                using (var output = new MemoryStream())
                {
                    document.Save(output, false);
                    return output.ToArray();
                }
            }
        }

        private static string TagName(PdfUaTagKind kind)
        {
            switch (kind)
            {
                case PdfUaTagKind.Paragraph: return "/P";
                case PdfUaTagKind.TableHeaderCell: return "/TH";
                case PdfUaTagKind.TableCell: return "/TD";
                default: return "/" + kind;
            }
        }

        private static PdfDictionary NewElement(PdfDocument document, string type, string structureType)
        {
            var element = new PdfDictionary(document);
            element.Elements.SetName("/Type", type);
            if (structureType != null)
                element.Elements.SetName("/S", structureType);
            document.Internals.AddObject(element);
            return element;
        }

        private static PdfDictionary AddChild(PdfDocument document, PdfDictionary parent, string structureType)
        {
            var child = NewElement(document, "/StructElem", structureType);
            child.Elements["/P"] = parent.Reference;
            if (!(parent.Elements["/K"] is PdfArray kids))
            {
                kids = new PdfArray(document);
                parent.Elements["/K"] = kids;
            }
            kids.Elements.Add(child.Reference);
            return child;
        }
    }
}

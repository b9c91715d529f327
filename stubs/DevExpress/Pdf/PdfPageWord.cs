// Stand-in for DevExpress.Pdf text reading: PdfDocumentProcessor.NextWord and the word, segment,
// rectangle and character it gives, read with PdfPig (its words, in points from the page's lower left
// corner).
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;

namespace DevExpress.Pdf
{
    public partial class PdfDocumentProcessor
    {
        private PdfDocument wordsOf;
        private Queue<PdfPageWord> words;

        /// <summary>The document's next word, page by page; null after the last.</summary>
        public PdfPageWord NextWord()
        {
            if (wordsOf != Document)
            {
                wordsOf = Document;
                words = new Queue<PdfPageWord>();
                using (var pdf = UglyToad.PdfPig.PdfDocument.Open(Document.ToBytes()))
                    foreach (var page in pdf.GetPages())
                        foreach (var word in page.GetWords())
                            words.Enqueue(new PdfPageWord(page.Number, word));
            }
            return words.Count > 0 ? words.Dequeue() : null;
        }
    }

    /// <summary>A word of a page (here always of one segment, in the font of its first letter).</summary>
    public class PdfPageWord
    {
        internal PdfPageWord(int pageNumber, Word word)
        {
            PageNumber = pageNumber;
            // The word's line box: from its baseline up by the font size, so words of one line share a top.
            var first = word.Letters[0];
            var last = word.Letters[word.Letters.Count - 1];
            var rectangle = new PdfOrientedRectangle(first.StartBaseLine.X, first.StartBaseLine.Y + first.PointSize, last.EndBaseLine.X - first.StartBaseLine.X, first.PointSize);
            Rectangles = new List<PdfOrientedRectangle> { rectangle };
            Segments = new List<PdfWordSegment> { new PdfWordSegment(word.Text, rectangle) };
            Characters = word.Letters.Select(l => new PdfCharacter(l.Value, new PdfFont(l.FontName), l.PointSize)).ToList();
            Text = word.Text;
        }

        /// <summary>From 1.</summary>
        public int PageNumber { get; }
        public string Text { get; }
        public IList<PdfOrientedRectangle> Rectangles { get; }
        public IList<PdfWordSegment> Segments { get; }
        public IList<PdfCharacter> Characters { get; }
    }

    public class PdfWordSegment
    {
        internal PdfWordSegment(string text, PdfOrientedRectangle rectangle)
        {
            Text = text;
            Rectangle = rectangle;
        }

        public string Text { get; }
        public PdfOrientedRectangle Rectangle { get; }
    }

    /// <summary>A box on the page in points; Left and Top from the page's lower left corner.</summary>
    public class PdfOrientedRectangle
    {
        internal PdfOrientedRectangle(double left, double top, double width, double height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public double Left { get; }
        public double Top { get; }
        public double Width { get; }
        public double Height { get; }
    }

    public class PdfCharacter
    {
        internal PdfCharacter(string text, PdfFont font, double fontSize)
        {
            Text = text;
            Font = font;
            FontSize = fontSize;
        }

        public string Text { get; }
        public PdfFont Font { get; }
        public double FontSize { get; }
    }

    public class PdfFont
    {
        internal PdfFont(string fontName)
        {
            FontName = fontName;
        }

        public string FontName { get; }
    }
}

/*
 * Reads every word of a PDF with the DevExpress document processor and writes a JSON text snapshot
 * of it, with the title, author, creator, keywords and page count plus reconstructed text lines
 * per page. Each word segment is filed into nested sorted dictionaries keyed by page, distance
 * from the page top, font name, font size and left position. A second pass walks that tree in key
 * order and joins the segments of each bucket into one string, using spaces to stand in for
 * horizontal gaps. The nesting order sets the output order: lines run top to bottom, then by font
 * name and size, and segments run left to right.
 */
using System;
using DevExpress.Pdf;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using AlveZa.TextObjects.Model;

namespace AlveZa
{
    public class PdfCompare
    {
        public PdfCompare()
        {
        }

        public static void Pdf2TestData(FileInfo fiInput, FileInfo fiOutput)
        {
            JObject jRoot = new JObject();
            using (var doc = new PdfDocumentProcessor())
            {
                doc.LoadDocument(fiInput.FullName);
                SortedDictionary<int, object> pageCollection = new SortedDictionary<int, object>();

                // NextWord walks words across all pages and returns null once the document is
                // exhausted, which ends the loop.
                PdfPageWord currentWord = doc.NextWord();
                //Load all word elements per page and sort by left / top / fontName / fontSize
                while (currentWord != null)
                {
                    // Rectangles[i] is paired with Segments[i], so the two lists are expected to
                    // have the same length.
                    for (int i = 0; i < currentWord.Rectangles.Count; i++)
                    {
                        int pageIndex = currentWord.PageNumber;
                        PdfOrientedRectangle rectangle = currentWord.Rectangles[i];
                        int roundingDecimals = 2;
                        double left = Math.Round(rectangle.Left, roundingDecimals);
                        // PageNumber is 1-based, hence the -1. Subtracting from the bleed box
                        // height measures from the page top, so sorting ascending gives reading
                        // order: height 792 and Top 700 give 92. Rounding to two decimals makes
                        // tops of 91.996 and 92.004 share one line key.
                        double top = Math.Round(doc.Document.Pages[pageIndex - 1].BleedBox.Height - rectangle.Top, roundingDecimals);
                        // Only the first character's font and size are used, so a word with mixed
                        // fonts is filed under its first character's values.
                        string fontName = currentWord.Characters[0].Font.FontName;
                        double fontSize = currentWord.Characters[0].FontSize;

                        if (!pageCollection.ContainsKey(pageIndex))
                        {
                            pageCollection.Add(pageIndex, new SortedDictionary<double, object>());
                        }
                        // The values are typed as object, so each level is cast back to the
                        // concrete type created just above.
                        SortedDictionary<double, object> lineCollection = (SortedDictionary<double, object>) pageCollection[pageIndex];

                        if (!lineCollection.ContainsKey(top))
                        {
                            lineCollection.Add(top, new SortedDictionary<string, object>());
                        }
                        SortedDictionary<string, object> fontCollection = (SortedDictionary<string, object>) lineCollection[top];

                        if (!fontCollection.ContainsKey(fontName))
                        {
                            fontCollection.Add(fontName, new SortedDictionary<double, object>());
                        }
                        SortedDictionary<double, object> fontSizeCollection = (SortedDictionary<double, object>) fontCollection[fontName];

                        if (!fontSizeCollection.ContainsKey(fontSize))
                        {
                            fontSizeCollection.Add(fontSize, new SortedDictionary<double, object>());
                        }
                        SortedDictionary<double, object> leftCollection = (SortedDictionary<double, object>) fontSizeCollection[fontSize];

                        if (!leftCollection.ContainsKey(left))
                        {
                            leftCollection.Add(left, new List<PdfWordSegment>());
                        }

                        List<PdfWordSegment> segments = (List<PdfWordSegment>) leftCollection[left];

                        segments.Add(currentWord.Segments[i]);
                    }
                    currentWord = doc.NextWord();
                }

                jRoot.Add(new JProperty("title", doc.Document.Title));
                jRoot.Add(new JProperty("author", doc.Document.Author));
                jRoot.Add(new JProperty("creator", doc.Document.Creator));
                jRoot.Add(new JProperty("keywords", doc.Document.Keywords));
                // This is the document's total page count. Pages without words never enter
                // pageCollection, so the pages array can be shorter than this.
                jRoot.Add(new JProperty("count", doc.Document.Pages.Count));

                JArray pagesArray = new JArray();


                foreach (int pageNumber in pageCollection.Keys)
                {
                    SortedDictionary<double, object> lineCollection = (SortedDictionary<double, object>) pageCollection[pageNumber];
                    JObject jPage = new JObject();
                    jPage.Add(new JProperty("page", pageNumber));
                    JArray linesArray = new JArray();

                    foreach (var lineEntry in lineCollection)
                    {
                        SortedDictionary<string, object> fontCollection = (SortedDictionary<string, object>) lineCollection[lineEntry.Key];
                        foreach (var fontEntry in fontCollection)
                        {
                            SortedDictionary<double, object> fontSizeCollection = (SortedDictionary<double, object>) fontCollection[fontEntry.Key];
                            foreach (var fontSizeEntry in fontSizeCollection)
                            {
                                // Half the font size is used as the width of one space when
                                // turning gaps into spaces.
                                double halfFontSize = fontSizeEntry.Key / 2;
                                SortedDictionary<double, object> leftCollection = (SortedDictionary<double, object>) fontSizeCollection[fontSizeEntry.Key];

                                // cursorX starts at 0 for each bucket, so the first segment gets
                                // leading spaces for its offset from the page edge: font size 10
                                // and left 50 give 50/5 = 10 spaces.
                                double cursorX = 0;
                                string line = string.Empty;
                                foreach (var leftEntry in leftCollection)
                                {
                                    var wordCollection = (List<PdfWordSegment>) leftCollection[leftEntry.Key];
                                    foreach (var word in wordCollection)
                                    {
                                        // With the previous segment ending at 70 and this one
                                        // starting at 82, 12/5 = 2.4 rounds to 2 spaces. Math.Max
                                        // turns overlapping segments into zero spaces rather than
                                        // a negative count.
                                        var spaces = (int) Math.Round(Math.Max(0, word.Rectangle.Left - cursorX) / halfFontSize, 0);
                                        line += new string(' ', spaces);
                                        line += word.Text;
                                        cursorX = word.Rectangle.Left + word.Rectangle.Width;
                                    }
                                }

                                JObject jLine = new JObject();
                                jLine.Add("line", line);
                                jLine.Add("lineTop", lineEntry.Key);
                                // Size and font name are joined as "size@fontName", for example
                                // "10@Arial".
                                jLine.Add("fontSize", $"{fontSizeEntry.Key}@{fontEntry.Key}");
                                linesArray.Add(jLine);
                            }
                        }
                    }
                    jPage.Add(new JProperty("lines", linesArray));
                    pagesArray.Add(jPage);
                }
                jRoot.Add(new JProperty("pages", pagesArray));
            }
            // The file is written after the processor is disposed, replacing any existing content,
            // and JObject.ToString produces indented JSON.
            File.WriteAllText(fiOutput.FullName, jRoot.ToString());
        }
    }
}

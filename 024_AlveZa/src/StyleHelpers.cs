/*
 * Builds a SpreadsheetML stylesheet for the Open XML SDK from a list of report cell styles. Each
 * ReportStyle produces its own Font, Fill and NumberingFormat elements, and string keys that are
 * equal whenever those settings are equal. ReportStyleDictionary uses the keys to merge duplicate
 * fonts, fills and number formats, then emits one cell format per style in list order. Cell format
 * 0 is a built-in default, so the style at list index i is cell format i + 1.
 */
namespace AlveZa
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Collections;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Spreadsheet;

    public class StyleHelpers
    {
        public class FontHelper
        {
            /// <summary>
            /// A list searched by key, not a true dictionary: duplicate Keys are allowed and
            /// lookups return the first match. A style's position fixes its cell format index, so
            /// reordering entries changes which index each style gets.
            /// </summary>
            public class ReportStyleDictionary : List<ReportStyle>
            {
                /// <summary>
                /// Scans the whole list, comparing with ordinal string equality, and returns the
                /// first matching position or -1.
                /// </summary>
                public int IndexOfKey(string key)
                {
                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].Key == key) return i;
                    }
                    return -1;
                }
                public bool ContainsKey(string key) { return IndexOfKey(key) >= 0; }
                /// <summary>
                /// Builds a new Stylesheet on each read. Parts are appended in the order
                /// SpreadsheetML expects: numFmts, fonts, fills, borders, cellXfs.
                /// </summary>
                public Stylesheet StyleSheet
                {
                    get
                    {
                        Stylesheet stylesheet = new Stylesheet();
                        // Keying by NumberFormatKey merges equal format codes. Each format's id
                        // comes from its sorted position, not from list order.
                        SortedList<string, NumberingFormat> numFormatList = new SortedList<string, NumberingFormat>();
                        foreach (ReportStyle style in this)
                        {
                            if (!string.IsNullOrEmpty(style.NumberFormat) && !numFormatList.ContainsKey(style.NumberFormatKey))
                            {
                                numFormatList.Add(style.NumberFormatKey, style.NumberingFormat);
                            }
                        }
                        if (numFormatList.Count > 0)
                        {
                            // Ids below 164 belong to the built-in formats, so custom ones start
                            // here. The first key in sorted order gets 164, the next 165.
                            uint nextId = 164;
                            NumberingFormats nfs = new NumberingFormats();
                            foreach (var f in numFormatList.Values)
                            {
                                // The cell format loop below recomputes this id as the sorted
                                // index plus 164, so the two must stay in step.
                                f.NumberFormatId = nextId++;
                                nfs.Append(f);
                            }
                            nfs.Count = (uint)nfs.ChildElements.Count;
                            stylesheet.Append(nfs);
                        }
                        SortedList<string, Font> fontList = new SortedList<string, Font>();
                        foreach (ReportStyle style in this)
                        {
                            // A style with an empty Name adds no font and falls back to font 0.
                            if (!string.IsNullOrEmpty(style.Name) && !fontList.ContainsKey(style.FontKey))
                            {
                                fontList.Add(style.FontKey, style.Font);
                            }
                        }
                        Fonts fonts = new Fonts();
                        // Font 0 is the default, Arial 9 pt. Custom fonts therefore start at id 1,
                        // which is why FontId below adds one.
                        Font defaultFont = new Font
                        {
                            FontName = new FontName { Val = "Arial" },
                            FontSize = new FontSize { Val = 9 }
                        };
                        fonts.Append(defaultFont);
                        foreach (Font f in fontList.Values)
                        {
                            fonts.Append(f);
                        }
                        fonts.Count = (uint)fonts.ChildElements.Count;
                        stylesheet.Append(fonts);
                        SortedList<string, Fill> fillList = new SortedList<string, Fill>();
                        foreach (ReportStyle style in this)
                        {
                            if (!fillList.ContainsKey(style.FillKey))
                            {
                                fillList.Add(style.FillKey, style.Fill);
                            }
                        }
                        Fills fills = new Fills();
                        // SpreadsheetML reserves fill ids 0 and 1 for the none and gray125
                        // patterns, so custom fills start at 2.
                        Fill noFill = new Fill { PatternFill = new PatternFill { PatternType = PatternValues.None } };
                        fills.Append(noFill);
                        Fill gray125Fill = new Fill { PatternFill = new PatternFill { PatternType = PatternValues.Gray125 } };
                        fills.Append(gray125Fill);
                        foreach (Fill f in fillList.Values)
                        {
                            fills.Append(f);
                        }
                        fills.Count = (uint)fills.ChildElements.Count;
                        stylesheet.Append(fills);
                        // One empty border is shared by every cell format through BorderId 0.
                        Borders borders = new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()));
                        stylesheet.Append(borders);
                        borders.Count = (uint)borders.ChildElements.Count;
                        CellFormats cellFormats = new CellFormats();
                        CellFormat defaultFormat = new CellFormat { FontId = 0 };
                        cellFormats.Append(defaultFormat);
                        foreach (ReportStyle style in this)
                        {
                            Alignment al = new Alignment
                            {
                                Horizontal = style.HorizontalAlignment,
                                Vertical = style.VerticalAlignment
                            };
                            if (style.WrapText) { al.WrapText = true; };
                            CellFormat cf = new CellFormat(al);
                            // Gets the font's index among the sorted unique fonts and adds one to
                            // skip the default font. A missing key (empty Name) gives 0. With
                            // sorted font keys A and B, a style using B gets FontId 2.
                            cf.FontId = (uint)(fontList.IndexOfKey(style.FontKey) >= 0 ? fontList.IndexOfKey(style.FontKey) + 1 : 0);
                            // Only exact white, 0xFFFFFF, maps to fill 0 with no pattern. Any
                            // other value, including the default uint.MaxValue, gets its solid
                            // fill at sorted index plus two.
                            if (style.BackColor == 0xFFFFFF)
                            {
                                cf.FillId = 0;
                            }
                            else
                            {
                                cf.FillId = (uint)(fillList.IndexOfKey(style.FillKey) >= 0 ? fillList.IndexOfKey(style.FillKey) + 2 : 0);
                                cf.ApplyFill = true;
                            }
                            cf.BorderId = 0;
                            if (string.IsNullOrEmpty(style.NumberFormat))
                            {
                                cf.NumberFormatId = 0;
                            }
                            else
                            {
                                // Every non-empty format was added above, so the index is never -1
                                // here.
                                cf.NumberFormatId = (uint)numFormatList.IndexOfKey(style.NumberFormatKey) + 164;
                                cf.ApplyNumberFormat = true;
                            }
                            cellFormats.Append(cf);
                        }
                        cellFormats.Count = (uint)cellFormats.ChildElements.Count;
                        stylesheet.Append(cellFormats);
                        return stylesheet;
                    }
                }
            }

            /// <summary>
            /// Defaults: empty font name (so the default font), 11 pt, black, left and centred, no
            /// wrap, no number format. BackColor defaults to uint.MaxValue, which is not the white
            /// value that selects no fill.
            /// </summary>
            public class ReportStyle
            {
                public string Name { get; set; }
                public float Size { get; set; }
                public bool Bold { get; set; }
                public bool Italic { get; set; }
                public bool Outline { get; set; }
                public bool Strike { get; set; }
                public bool Underline { get; set; }
                public uint ForeColor { get; set; }
                public uint BackColor { get; set; }
                public string NumberFormat { get; set; }
                public bool WrapText { get; set; }
                public HorizontalAlignmentValues HorizontalAlignment { get; set; }
                public VerticalAlignmentValues VerticalAlignment { get; set; }

                public ReportStyle()
                {
                    Name = "";
                    Size = 11;
                    Bold = false;
                    Italic = false;
                    Outline = false;
                    Strike = false;
                    Underline = false;
                    ForeColor = 0x000000;
                    BackColor = uint.MaxValue;
                    NumberFormat = "";
                    WrapText = false;
                    HorizontalAlignment = HorizontalAlignmentValues.Left;
                    VerticalAlignment = VerticalAlignmentValues.Center;
                }

                /// <summary>
                /// Two styles with equal font, fill, alignment, wrap and number format give the
                /// same string and match the same list entry.
                /// </summary>
                public string Key { get { return FontKey + "," + FillKey + "," + HorizontalAlignment.ToString() + "," + VerticalAlignment.ToString() + "," + (WrapText ? "Wrap" : "NoWrap") + "," + NumberFormatKey; } }

                public NumberingFormat NumberingFormat
                {
                    get
                    {
                        return new NumberingFormat { FormatCode = NumberFormat };
                    }
                }

                public Font Font
                {
                    get
                    {
                        Font font = new Font();
                        font.Append(
                            new FontName
                            {
                                Val = (StringValue)Name
                            }
                        );
                        font.Append(
                            new FontSize
                            {
                                Val = (DoubleValue)Size
                            }
                        );
                        if (Bold)
                        {
                            font.Append(
                                new Bold()
                            );
                        }
                        if (Italic)
                        {
                            font.Append(new Italic());
                        }
                        if (Strike)
                        {
                            font.Append(new Strike());
                        }
                        if (Outline)
                        {
                            font.Append(new Outline());
                        }
                        if (Underline)
                        {
                            font.Append(new Underline());
                        }

                        // Produces eight uppercase hex digits: 0xFF0000 gives "00FF0000", so a
                        // 24-bit colour gets a 00 top byte.
                        Color color = new Color
                        {
                            Rgb = string.Format("{0:x8}", ForeColor).ToUpper()
                        };
                        font.Color = color;
                        return font;
                    }
                }

                /// <summary>
                /// The name is quoted with inner single quotes doubled, Size uses the invariant
                /// culture and the colour is unpadded lowercase hex. Name "Arial", Size 10.5,
                /// ForeColor 0xFF0000 and Bold give "'Arial',10.5,ff0000,Bold". A null Name throws
                /// here.
                /// </summary>
                public string FontKey { get { return '\'' + Name.Replace("'", "''") + "'," + Size.ToString(CultureInfo.InvariantCulture) + "," + ForeColor.ToString("x") + (Bold ? ",Bold" : "") + (Italic ? ",Italic" : "") + (Outline ? ",Outline" : "") + (Strike ? ",Strike" : "") + (Underline ? ",Underline" : ""); } }

                public Fill Fill
                {
                    get
                    {
                        Fill fill = new Fill();
                        // The solid foreground carries the colour, formatted like the font colour:
                        // 0xFFFFFF gives "00FFFFFF" and uint.MaxValue gives "FFFFFFFF".
                        fill.PatternFill = new PatternFill
                        {
                            ForegroundColor = new ForegroundColor
                            {
                                Rgb = string.Format("{0:x8}", BackColor).ToUpper()
                            },
                            BackgroundColor = new BackgroundColor
                            {
                                Indexed = 64
                            },
                            PatternType = PatternValues.Solid
                        };
                        return fill;
                    }
                }

                /// <summary>
                /// Wraps the format code in quotes without escaping; an empty format gives "''".
                /// </summary>
                public string NumberFormatKey { get { return '\'' + NumberFormat + '\''; } }

                public string FillKey { get { return BackColor.ToString("x"); } }

                /// <summary>
                /// Matches Near, Far and Center with exact case. Any other text, including null,
                /// throws.
                /// </summary>
                public static HorizontalAlignmentValues ParseHorizontalAlignment(string alignment)
                {
                    switch (alignment)
                    {
                        case "Near":
                            return HorizontalAlignmentValues.Left;
                        case "Far":
                            return HorizontalAlignmentValues.Right;
                        case "Center":
                            return HorizontalAlignmentValues.Center;
                        default:
                            throw new Exception(string.Format("Unknown horizontal alignment: {0}", alignment));
                    }
                }

                /// <summary>
                /// Near means top and Far means bottom.
                /// </summary>
                public static VerticalAlignmentValues ParseVerticalAlignment(string alignment)
                {
                    switch (alignment)
                    {
                        case "Near":
                            return VerticalAlignmentValues.Top;
                        case "Far":
                            return VerticalAlignmentValues.Bottom;
                        case "Center":
                            return VerticalAlignmentValues.Center;
                        default:
                            throw new Exception(string.Format("Unknown vertical alignment: {0}", alignment));
                    }
                }
            }
        }
    }
}

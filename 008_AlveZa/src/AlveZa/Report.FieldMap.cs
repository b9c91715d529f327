/*
 * Holds one report control's layout definition (its box, style settings and optional image) and
 * builds it from a PrinterDevice option map. The constructor reads font, style flags, paddings and
 * back colour from that map through GetParameterValue and ReadFloat, falling back to the printer
 * settings' font or to zero when an option is absent. Image content is produced lazily: GetImage
 * deserializes ImageReference on first use and keeps it in Content, and LoadImageBytes reads a
 * file once and keeps its bytes. The draw helpers compute the control's rectangle at a vertical
 * offset, hand it to the bar code or gauge drawer, then draw the border sides over it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using TalraRen;
using System.IO;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Class containing the definition of a report control
        /// </summary>
        internal sealed partial class FieldMap
        {
            private float defaultLineWidth;

            public string DisplayMode;

            public int Rotation;

            public string DisplayText;

            public string ToolTip;

            public string ControlName2;

            public string ContentValue;

            public MultiLanguageString Label;

            public float Left;

            public float Top;

            public float BoxWidth;

            public float BoxHeight;

            public float Rotation2;

            internal object Tag;

            internal string Expression;

            internal ControlProperties Properties;

            internal bool IsVisible2;

            public float PaddingLeft;

            public float LeftPadding;

            public float PaddingTop;

            public float BottomPadding;

            public Color DefaultForeColor;

            public Color BackColor2;

            public String Borders;

            public String FormatMask;

            private FontStyle FontStyle;

            private bool UseWordWrap;

            private bool HasSignature;

            private string Bullet;

            private readonly bool ApplyPrefix;

            private readonly string Suffix;

            private readonly RenderTarget Target;

            internal readonly bool IsLocked;

            public bool IsVisible;

            public float FontSize;

            public string FontFamilyName;

            private readonly StringAlignment HorizontalAlign;

            private readonly StringAlignment VerticalAlign;

            private readonly bool IgnoreAlignment;

            private readonly bool UseVerticalAlign;

            internal readonly bool IsSuppressed;

            public string DataSource;

            public string DefaultHyperlink;

            public string TagName;

            public string TagDescription;

            public string ControlType;

            private bool AutoRotate;

            public string ControlName;

            private string FontKey;

            public string Path;

            public int RowCount;

            public string ImageReference;

            public int LineCount;

            private DashStyle borderDashStyle;

            public PrinterDevice Options;

            public List<FieldMap> Children;

            public List<FieldMap> Headers;

            public List<FieldMap> Details;

            public FieldMap Parent2;

            private ImageOrPdf Content;

            internal bool IsTableCell;

            private ImageBytes imageBytes;

            /// <summary>
            /// Static, so one PDF processor and one PDF graphics object are shared by all FieldMap
            /// instances.
            /// </summary>
            private static DevExpress.Pdf.PdfDocumentProcessor pdfProcessor = null;

            private static DevExpress.Pdf.PdfGraphics pdfGraphics = null;

            /// <summary>
            /// Anchored at both ends, it matches only a non-empty string made wholly of ASCII
            /// letters, digits, dots and hyphens, e.g. "Amount.Total-1" matches but "Amount Total"
            /// does not; it is compiled once and shared by all instances.
            /// </summary>
            private static Regex expressionPattern = new Regex("^[A-Za-z0-9\\.\\-]+$",
                                                 RegexOptions.Compiled);

            /// <summary>
            /// Static, so entries added by one control are visible to every other FieldMap in the
            /// process.
            /// </summary>
            private static Dictionary<string, string> MeasuredCharCache = new Dictionary<string, string>();

            /// <summary>
            /// A control as the layout declares it: its name, its kind, its box and its style
            /// properties (font, paddings, borders, shape and back colour as the loader stores them).
            /// Properties the layout leaves out keep the printer's font and plain defaults.
            /// </summary>
            public FieldMap(AlveZaPrinterSettings settings, string name, string kind, float left, float top, float width, float height,
                PrinterDevice options, bool isTableCell)
            {
                // ControlName is set first because ReadFloat builds its parse-error text from it
                // through GetIdString.
                ControlName = name;
                DisplayMode = kind;
                Left = left;
                Top = top;
                BoxWidth = width;
                BoxHeight = height;
                Rotation2 = height;
                // Options must be assigned before any GetParameterValue or ReadFloat call below,
                // since both read this map; assigning it later would make them read a null map.
                Options = options;
                IsTableCell = isTableCell;
                IsVisible = true;
                Suffix = StringLookup.Get(1335180746);
                DefaultForeColor = Color.Black;
                // An absent border option gives the literal "None", while FormatMask on the next
                // line stays null when its option is absent.
                Borders = options.GetOrDefault(StringLookup.gp(1335173970), "None");
                FormatMask = GetParameterValue(StringLookup.gp(1335173838));
                // Font family and size come from the control's own options when present, otherwise
                // from the printer settings.
                FontFamilyName = options.GetOrDefault(StringLookup.gp(1335180410), settings.FontName);
                FontSize = ReadFloat(StringLookup.gp(1335180395), settings.FontSize);
                // Each style bit below is set only when its option's value equals this exact
                // string; a missing option or any other value leaves the bit clear, and the bits
                // combine, so bold plus italic gives Bold | Italic.
                string flag = StringLookup.gp(1335223549);
                if (GetParameterValue(StringLookup.gp(1335180372)) == flag)
                    FontStyle |= FontStyle.Bold;
                if (GetParameterValue(StringLookup.gp(1335174032)) == flag)
                    FontStyle |= FontStyle.Italic;
                if (GetParameterValue(StringLookup.gp(1335174100)) == flag)
                    FontStyle |= FontStyle.Underline;
                if (GetParameterValue(StringLookup.gp(1335174088)) == flag)
                    FontStyle |= FontStyle.Strikeout;
                // The four paddings default to 0 when their option is absent.
                PaddingLeft = ReadFloat(StringLookup.gp(1335173553), 0f);
                LeftPadding = ReadFloat(StringLookup.gp(1335180351), 0f);
                PaddingTop = ReadFloat(StringLookup.gp(1335174117), 0f);
                BottomPadding = ReadFloat(StringLookup.gp(1335173904), 0f);
                string backColor = GetParameterValue(StringLookup.gp(1335173870));
                // A missing back colour, or one equal to the sentinel string below, gives
                // Transparent; any other text is converted by ColorHelper, which gets the option
                // key and the control name for context.
                BackColor2 = backColor == null || backColor == StringLookup.gp(1335165058)
                    ? Color.Transparent
                    : ColorHelper.GetColor(StringLookup.gp(1335173870), backColor, name);
            }

            /// <summary>
            /// Only an absent key yields defaultValue; a present value, even an empty one, goes to
            /// Utils.ParseFloat with the key and this control's message text.
            /// </summary>
            private float ReadFloat(string key, float defaultValue)
            {
                string value = GetParameterValue(key);
                return value == null ? defaultValue : Utils.ParseFloat(key, value, GetIdString());
            }

            /// <summary>
            /// "0:0" is the default and gives 0 without parsing; any other value has every '*'
            /// removed first, so "1.5*" is parsed as "1.5".
            /// </summary>
            private float ReadFloatSetting()
            {
                string setting = Options.GetOrDefault(StringLookup.gp(1335173488), "0:0");
                if (setting != "0:0") {
                    return Utils.ParseFloat(StringLookup.gp(1335173488),
                                            setting.Replace("*", string.Empty),
                                            GetIdString());
                }
                else {
                    return 0;
                }
            }

            /// <summary>
            /// Builds the message text naming this control that ReadFloat and ReadFloatSetting hand
            /// to Utils.ParseFloat.
            /// </summary>
            public string GetIdString()
            {
                return string.Format(
                    "EN_US:Af {0:s} tag value is not a valid number. Etbfjf", ControlName);
            }

            /// <summary>
            /// Deserializes ImageReference only on a call that finds Content empty, and keeps the
            /// result, so later calls return the same object; returns null while both are null.
            /// </summary>
            internal ImageOrPdf GetImage()
            {
                if ((Content == null) && (ImageReference != null)) {
                    Content = ImageBytes.Deserialize(ImageReference).ToImageOrPdf();
                }

                return Content;
            }

            /// <summary>
            /// A value set here takes precedence: GetImage never reads ImageReference while Content
            /// is non-null.
            /// </summary>
            internal void SetImage(ImageOrPdf image)
            {
                Content = image;
            }

            /// <summary>
            /// Only null counts as empty; an empty string is treated as a source.
            /// </summary>
            public bool IsSourceEmpty()
            {
                return DataSource == null;
            }

            /// <summary>
            /// Bytes are kept in imageBytes, so the file is read at most once after a successful
            /// load. A file name that parses as an integer loads no image: it turns the control
            /// into a section footer with placeholder text (index 3 also gets 12 pt blue text) and
            /// returns the kept value, so this branch runs again on every call. An absent or empty
            /// name also returns the kept value.
            /// </summary>
            public ImageBytes LoadImageBytes()
            {
                if (imageBytes == null) {
                    string fileName = GetParameterValue(StringLookup.gp(1335173445));
                    if (!string.IsNullOrEmpty(fileName)) {
                        int index;
                        if (int.TryParse(fileName, out index)) {
                            DisplayMode = "SectionFooter";
                            if (index == 3) {
                                ContentValue = StringLookup.gp(1335173308);
                                FontSize = 12.0F;
                                DefaultForeColor = Color.Blue;
                            }
                            else {
                                ContentValue = string.Format(StringLookup.gp(1335173284), index);
                            }
                        }
                        else {
                            try {
                                object content = FileSignatures.FromByteArray(
                                    File.ReadAllBytes(fileName));
                                if (content is ImageBytes) {
                                    imageBytes = content as ImageBytes;
                                }
                                else {
                                    // This exception is raised inside the try, so the catch below
                                    // replaces it; callers see the second message both for a
                                    // non-image file and for an unreadable one.
                                    throw new Exception(
                                        "EN_US:Error:  This image file " + fileName +
                                        " on " +
                                        ControlName +
                                        " is not a valid image file. " +
                                        "Please provide a file of type .JPG, .PNG, .GIF, .BMP or .WMF" +
                                        "\r\n");
                                }
                            }
                            catch (Exception) {
                                throw new Exception("EN_US:Error:  This image file " + fileName +
                                                    " on " + ControlName +
                                                    ". Make sure the file name is valid and the file exists Ets");
                            }
                        }
                    }
                }

                return imageBytes;
            }

            private void DrawBarCode(AlveZaPrinterSettings settings,
                             float offset,
                             string value,
                             MixedGraphics graphics,
                             DevExpress.Drawing.DXFont font)
            {
                RectangleF box = settings.BoxF(Left,
                                     Top + offset,
                                     BoxWidth,
                                     BoxHeight);
                // Only an exact empty string skips drawing; a null value still reaches
                // BarCode.Draw. The final argument is true when there is no PDF graphics target.
                if (value != string.Empty) {
                    BarCode.Draw(
                        box,
                        value,
                        Options,
                        graphics,
                        settings.scaleFactor, settings.fontHelper,
                         (System.Drawing.Font)font, settings.GetPageLimit(), graphics.PdfGraphics==null);
                }

                // Borders are drawn after the content whether or not a bar code was drawn, so they
                // sit on top of it.
                DrawBorderSides(settings,
                    offset,
                    graphics,
                    box);
            }

            private void DrawGauge(AlveZaPrinterSettings settings,
                             float offset,
                             string value,
                            MixedGraphics graphics)
            {
                RectangleF box = settings.BoxF(Left,
                                     Top + offset,
                                     BoxWidth,
                                     BoxHeight);
                // Unlike DrawBarCode, the gauge is drawn for any value, including an empty one.
                Gauge.Draw(
                    box,
                    value,
                    Options,
                    graphics,
                    settings.fontHelper);
                DrawBorderSides(settings,
                    offset,
                    graphics,
                    box);
            }

            /// <summary>
            /// Parses text into a token and its text and adds them to Options. Fields the
            /// constructor already read from Options, such as font and paddings, are not
            /// recomputed, so a parameter added later only affects code that reads Options
            /// afterwards.
            /// </summary>
            public void ApplyParameter(string text)
            {
                StyleProperty property =
                    new StyleProperty(text);
                Options.AddOrThrow(property.Token,
                               property.TokenText);
            }

            /// <summary>
            /// Returns null for an absent name, which lets callers tell an absent option from an
            /// empty one.
            /// </summary>
            public string GetParameterValue(string name)
            {
                if (Options.ContainsKey(name)) {
                    return Options[name];
                }
                else {
                    return null;
                }
            }
        }
    }
}

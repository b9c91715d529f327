/*
 * Bridges GDI+ StringFormat settings and text layout: one helper tests whether text fits on a
 * single line within a rectangle, and the other translates alignment and wrapping into
 * TextRenderer flags.
 */
using System.Drawing;
using System.Windows.Forms;

static class TextMeasurement
{
    public static bool MeasureFits(string text, StringFormat format, Font font, RectangleF rectangle, AlveZa.MixedGraphics Graphics)
    {
        int charactersFitted, linesFilled;
        // Works on a copy so the caller's format is left unchanged; clearing LineLimit and NoWrap
        // lets the measurement wrap and count every line.
        StringFormat s2 = new StringFormat(format);
        s2.FormatFlags &= ~StringFormatFlags.LineLimit;
        s2.FormatFlags &= ~StringFormatFlags.NoWrap;

        Graphics.MeasureString(text, font, new SizeF(rectangle.Width, rectangle.Height), s2, out charactersFitted, out linesFilled);
        // Text that wraps onto two or more lines returns false.
        return linesFilled < 2;
    }

    public static TextFormatFlags ToTextFormatFlags(StringFormat sf)
    {
        // Near, Center and Far map to Left, HorizontalCenter and Right, and to Top, VerticalCenter
        // and Bottom, on top of NoPadding.
        TextFormatFlags textFormat = TextFormatFlags.NoPadding;

        switch (sf.Alignment)
        {
            case StringAlignment.Center:
                textFormat |= TextFormatFlags.HorizontalCenter;
                break;

            case StringAlignment.Far:
                textFormat |= TextFormatFlags.Right;
                break;

            case StringAlignment.Near:
                textFormat |= TextFormatFlags.Left;
                break;
        }

        switch (sf.LineAlignment)
        {
            case StringAlignment.Center:
                textFormat |= TextFormatFlags.VerticalCenter;
                break;

            case StringAlignment.Far:
                textFormat |= TextFormatFlags.Bottom;
                break;

            case StringAlignment.Near:
                textFormat |= TextFormatFlags.Top;
                break;
        }

        // NoWrap becomes SingleLine; otherwise WordBreak lets the text wrap as GDI+ would.
        if ((sf.FormatFlags & StringFormatFlags.NoWrap) == StringFormatFlags.NoWrap)
        {
            textFormat |= TextFormatFlags.SingleLine;
        }
        else
        {
            textFormat |= TextFormatFlags.WordBreak;
        }

        return textFormat;
    }
}

/*
 * Supports drawing report text. One method tests whether text measures to a single line within a
 * rectangle, and the other maps a GDI+ StringFormat onto the flag set used by Windows Forms text
 * rendering.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Drawing;
using AlveZa;


internal static class TextLayout
{
    public static bool TextFitsWithinLines(string text, StringFormat format, Font font, RectangleF rect, MixedGraphics graphics)
    {
        int charactersFitted;
        int linesFilled;

        //TextFlags wrap ignore makes LinesFilled unreliable, make a copy and clear the flag
        StringFormat formatCopy = new StringFormat(format);
        // The caller's format is never modified. Only the copy loses both flags, so the
        // measurement wraps text across the rectangle's width.
        formatCopy.FormatFlags &= ~StringFormatFlags.LineLimit;
        formatCopy.FormatFlags &= ~StringFormatFlags.NoWrap;

        graphics.MeasureString(
            text,
            (DXFont)font,
            new SizeF(rect.Width, rect.Height),
            formatCopy,
            out charactersFitted,
            out linesFilled);

        // True only when measurement filled at most one line, so text that wraps onto a second
        // line fails.
        return linesFilled < 2;
    }

    public static TextFormatFlags ToTextFormatFlags(StringFormat format)
    {
        // NoPadding is always set. Near alignment adds nothing because left and top are the zero
        // defaults.
        TextFormatFlags result = TextFormatFlags.NoPadding;

        switch (format.Alignment)
        {
            case StringAlignment.Center:
                result |= TextFormatFlags.HorizontalCenter;
                break;
            case StringAlignment.Far:
                result |= TextFormatFlags.Right;
                break;
        }

        switch (format.LineAlignment)
        {
            case StringAlignment.Center:
                result |= TextFormatFlags.VerticalCenter;
                break;
            case StringAlignment.Far:
                result |= TextFormatFlags.Bottom;
                break;
        }

        // NoWrap maps to a single line and any other setting to word breaking, so every result
        // carries exactly one of the two.
        if ((format.FormatFlags & StringFormatFlags.NoWrap) == StringFormatFlags.NoWrap)
            result |= TextFormatFlags.SingleLine;
        else
            result |= TextFormatFlags.WordBreak;
        return result;
    }

}

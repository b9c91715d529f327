/*
 * Extends Graphics with two drawing helpers: a DrawString overload that lays text out one line at
 * a time so the distance between line tops can be a multiple of the font height, and
 * RotateTranslate, which changes the Graphics transform so later drawing into a rectangle appears
 * rotated, shifted according to horizontal alignment. DrawString first splits the string into
 * measured TextLine entries, then computes a vertical offset from LineAlignment and draws each
 * entry in its own one-line rectangle. RotateTranslate leaves its transform on the Graphics after
 * returning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace AlveZa
{
    public static class GraphicsExtension
    {

        /* DrawString with LineHeight */
        public static void DrawString(this Graphics g, string s, Font font, Brush brush, RectangleF layoutRectangle, StringFormat stringFormat, float lineHeight)
        {
            // Sets LineLimit on the caller's StringFormat object itself, so the flag stays set
            // after the call; with it MeasureString counts only whole lines that fit, which is
            // what lets each measurement below yield exactly one line.
            stringFormat.FormatFlags |= StringFormatFlags.LineLimit;
            int i, lines = 0;
            float fontHeight, lineSpace, lineOffset, restHeight;
            int codepointsFitted;

            List<TextLine> lineinfos = new List<TextLine>();

            fontHeight = font.GetHeight(g);
            // Distance between successive line tops; the sign of lineHeight is dropped here and
            // used only later to choose drawing order. Example: a 12-unit font with lineHeight 1.5
            // gives 18.
            lineSpace = Math.Abs(lineHeight) * fontHeight;

            i = 0;
            lines = 0;
            while (i < s.Length)
            {
                // Stops splitting once the lines taken so far, each lineSpace tall, fill the
                // rectangle's height.
                restHeight = layoutRectangle.Height - lineSpace * lines;
                if (restHeight <= 0) break;

                // The measure box is just over one font height tall, or less if little room is
                // left, so together with LineLimit at most one line fits and codepointsFitted is
                // the length of that line.
                var measureArea = new SizeF(layoutRectangle.Width, Math.Min(fontHeight + 0.0000001f, restHeight));
                var resultSize = g.MeasureString(s.Substring(i), font, measureArea, stringFormat, out codepointsFitted, out var linesFilled);
                // Nothing fitted, for example a width too narrow for one character or too little
                // height for a line, so stop instead of looping without advancing i.
                if (codepointsFitted <= 0) break;

                lineinfos.Add(new TextLine()
                {
                    Text = s.Substring(i, codepointsFitted),
                    Size = resultSize
                });
                lines += 1;
                i += codepointsFitted;
            }
            lines = 0;
            // Unused vertical space after all lines; with 3 lines, lineSpace 18 and a height of
            // 100 it is 46.
            restHeight = layoutRectangle.Height - lineinfos.Count * lineSpace;
            lineOffset = 0;
            // Near keeps the offset at 0. With the numbers above, Center gives 46 / 2 + (18 - 12)
            // / 2 = 26 and Far gives 46 + 6 = 52.
            switch (stringFormat.LineAlignment)
            {
                case StringAlignment.Center:
                    lineOffset = restHeight / 2 + (lineSpace - fontHeight) / 2;
                    break;
                case StringAlignment.Far:
                    lineOffset = restHeight + (lineSpace - fontHeight);
                    break;
            }

            // A negative lineHeight draws the lines bottom-up: the last text line lands in the
            // first slot.
            if (lineHeight < 0)
                lineinfos.Reverse();

            foreach (var line in lineinfos)
            {
                // Each line gets its own rectangle one font height tall at slot index times
                // lineSpace, so the width and StringFormat still control that line's horizontal
                // alignment.
                var layoutRectangleSpecificLine = new RectangleF(layoutRectangle.X, layoutRectangle.Y + lineSpace * lines + lineOffset, layoutRectangle.Width, fontHeight + 0.0000001f);
                g.DrawString(line.Text, font, brush, layoutRectangleSpecificLine, stringFormat);
                lines += 1;
            }
        }

        /// <summary>
        /// Holds one line's text and its measured size.
        /// </summary>
        struct TextLine
        {
            public string Text;
            public SizeF Size;
        }

        /* RotateTranslate with angle only */
        public static void RotateTranslate(this Graphics g, RectangleF layoutRectangle, float angle)
        {
            // A new StringFormat has Near alignment, so this overload takes the Near branches.
            RotateTranslate(g, layoutRectangle, angle, new StringFormat());
        }

        /* RotateTranslate with angle and stringformat */
        public static void RotateTranslate(this Graphics g, RectangleF layoutRectangle, float angle, StringFormat stringFormat)
        {
            // Negates the angle and folds it into [0, 360): an input of 90 becomes -90, then 270;
            // an input of -450 becomes 450 % 360 = 90.
            angle = -angle;
            angle %= 360;
            if (angle < 0)
                angle += 360;
            float dx = 0;
            float dy = 0;
            // cw and ch are the shift that puts the centre of the rotated rectangle back on the
            // original centre; 0.017453292519943295 converts degrees to radians. At angle 0 both
            // are 0.
            float cw = layoutRectangle.Width / 2 - ((float)Math.Cos(0.017453292519943295 * angle) * layoutRectangle.Width + (float)Math.Cos(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height) / 2;
            float ch = layoutRectangle.Height / 2 - ((float)Math.Sin(0.017453292519943295 * angle) * layoutRectangle.Width + (float)Math.Sin(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height) / 2;
            // In this first quadrant, Near shifts the rotated rectangle's bounding box so its
            // top-left sits at the rectangle's origin, and Far so its bottom-right meets the
            // rectangle's bottom-right corner; the other quadrants use their own formulas. At
            // angle 0 every case gives dx = dy = 0.
            if (angle >= 0 && angle <= 90)
            {
                switch (stringFormat.Alignment)
                {
                    case StringAlignment.Near:
                        dx = -(float)Math.Cos(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height;
                        dy = 0;
                        break;
                    case StringAlignment.Center:
                        dx = cw;
                        dy = ch;
                        break;
                    case StringAlignment.Far:
                        dx = layoutRectangle.Width - (float)Math.Cos(0.017453292519943295 * angle) * layoutRectangle.Width;
                        dy = layoutRectangle.Height - (float)Math.Sin(0.017453292519943295 * angle) * layoutRectangle.Width - (float)Math.Sin(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height;
                        break;
                }
            }
            else if (angle > 90 && angle < 180)
            {
                switch (stringFormat.Alignment)
                {
                    case StringAlignment.Near:
                        dx = layoutRectangle.Width;
                        dy = -(float)Math.Sin(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height;
                        break;
                    case StringAlignment.Center:
                        dx = cw;
                        dy = ch;
                        break;
                    case StringAlignment.Far:
                        dx = -(float)Math.Cos(0.017453292519943295 * angle) * layoutRectangle.Width - (float)Math.Cos(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height;
                        dy = layoutRectangle.Height - (float)Math.Sin(0.017453292519943295 * angle) * layoutRectangle.Width;
                        break;
                }
            }
            else if (angle >= 180 && angle < 270)
            {
                switch (stringFormat.Alignment)
                {
                    case StringAlignment.Near:
                        dx = layoutRectangle.Width - (float)Math.Cos(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height;
                        dy = layoutRectangle.Height;
                        break;
                    case StringAlignment.Center:
                        dx = cw;
                        dy = ch;
                        break;
                    case StringAlignment.Far:
                        dx = -(float)Math.Cos(0.017453292519943295 * angle) * layoutRectangle.Width;
                        dy = -(float)Math.Sin(0.017453292519943295 * angle) * layoutRectangle.Width - (float)Math.Sin(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height;
                        break;
                }
            }
            else if (angle >= 270 && angle < 360)
            {
                switch (stringFormat.Alignment)
                {
                    case StringAlignment.Near:
                        dx = 0;
                        dy = layoutRectangle.Height - (float)Math.Sin(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height;
                        break;
                    case StringAlignment.Center:
                        dx = cw;
                        dy = ch;
                        break;
                    case StringAlignment.Far:
                        dx = layoutRectangle.Width - (float)Math.Cos(0.017453292519943295 * angle) * layoutRectangle.Width - (float)Math.Cos(0.017453292519943295 * (angle + 90)) * layoutRectangle.Height;
                        dy = -(float)Math.Sin(0.017453292519943295 * angle) * layoutRectangle.Width;
                        break;
                }
            }
            // Order matters: move to the rectangle origin plus offset, rotate about that point,
            // then undo the origin, so drawing at the rectangle's own coordinates rotates about
            // its top-left corner.
            g.TranslateTransform(layoutRectangle.X + dx, layoutRectangle.Y + dy);
            g.RotateTransform(angle);
            g.TranslateTransform(-layoutRectangle.X, -layoutRectangle.Y);
        }


    }
}

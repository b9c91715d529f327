/*
 * Converts colours between System.Drawing.Color and the forms a report stores: packed ARGB
 * integers, colour names, "#RRGGBB" strings, decimal strings and comma-separated "A,R,G,B"
 * strings. The string parser chooses a form from the first character. When the string is empty or
 * will not parse, it falls back to white for names starting with "Back" and to black otherwise.
 */
using System;
using System.Globalization;

namespace AlveZa
{
    public class ColorHelper
    {

        public static System.Drawing.Color GetColor(long argb, byte AlphaMask = 255)
        {
            // OR-ing the mask into the top byte means the default mask of 255 always yields an
            // opaque colour, while passing 0 keeps the input's own alpha.
            byte a = (byte)((argb & 0xFF000000) >> 24 | AlphaMask);
            int r = (byte)((argb & 0x00FF0000) >> 16);
            int g = (byte)((argb & 0x0000FF00) >> 8);
            int b = (byte)((argb & 0x000000FF) >> 0);
            return System.Drawing.Color.FromArgb(a, r,g,b);
        }
        public static System.Drawing.Color GetColor(string Name, string color, string Id)
        {
            System.Drawing.Color ret;
            try
            {
                var backgorund = Name.StartsWith("Back");
                if (string.IsNullOrEmpty(color))
                {
                    ret = backgorund ? System.Drawing.Color.White : System.Drawing.Color.Black;
                    return ret;
                }
                // Only leading spaces are trimmed, and only when the first character is a space,
                // so the letter test below sees the real first character.
                if (color[0] == ' ') color = color.TrimStart();

                if (Char.IsLetter(color[0]))
                {
                    ret = System.Drawing.Color.FromName(color);
                    return ret;
                }

                if (color.IndexOf(',') >= 0)
                {
                    string[] CS = color.Split(',');
                    // Parts are read as A,R,G,B, the same order GetArgbString writes. Fewer than
                    // four parts, or a part that is not a number, throws and is rewrapped below.
                    ret = System.Drawing.Color.FromArgb(int.Parse(CS[0]), int.Parse(CS[1]), int.Parse(CS[2]), int.Parse(CS[3]));
                    return ret;
                }

                bool isHTML = color[0] == '#';
                uint val;
                // A hex form must be exactly seven characters, so "#FFF" or "#80FF0000" fall back
                // to the default colour instead of parsing.
                if (isHTML && color.Length != 7 ||
                    !uint.TryParse(isHTML ? color.Substring(1) : color, isHTML ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.CurrentCulture, out val))
                {
                    ret = backgorund ? System.Drawing.Color.White : System.Drawing.Color.Black;
                    return ret;
                }
                // Only decimal background colours take alpha from the top byte; others are always
                // opaque. For example, "4278190335" (0xFF0000FF) is opaque blue.
                var A = backgorund && !isHTML ? (byte)((val & 0xFF000000) >> 24) : 255;
                var R = (byte)((val & 0x00FF0000) >> 16);
                var G = (byte)((val & 0x0000FF00) >> 8);
                var B = (byte)((val & 0x000000FF) >> 0);

                ret = System.Drawing.Color.FromArgb(A, R, G, B);
            }
            catch
            {
                throw new Exception(string.Format("Error evaluating color {0} {1} {2}", Id, Name, color));
            }
            return ret;
        }

        public static string GetArgbString(System.Drawing.Color c)
        {
            return string.Format("{0},{1},{2},{3}" ,c.A,c.R,c.G,c.B);
        }
        static uint ShiftColor(uint Color, byte bits)
        {
            return Color << bits;
        }
        //Color is a 32-bit unsigned integer
        public static long GetIntColor(System.Drawing.Color c)
        {
            // The bytes occupy separate bits, so the sum cannot carry: opaque red (255,255,0,0)
            // gives 0xFFFF0000, which is 4294901760.
            return ShiftColor(c.A, 24) + ShiftColor(c.R, 16) + ShiftColor(c.G, 8) + c.B;
        }
    }
}

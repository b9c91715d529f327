/*
 * Converts between Color values and the text or number forms stored in report files. The string
 * overload of GetColor reads a color name, an "A,R,G,B" list, "#RRGGBB" hex or a decimal number.
 * GetArgbString writes the comma form, and GetIntColor writes the packed number that the long
 * overload unpacks. Properties whose name starts with "Back" default to white rather than black.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace AlveZa
{
    // mainly for conversion between strongly typed colors and string representations,
    // depending on report file use and creation.
    public class ColorHelper
    {
        public static Color GetColor(long argb, byte AlphaMask = 255)
        {
            // The mask is ORed in, so the default 255 always gives an opaque color; pass 0 to keep
            // the stored alpha, for example 0x80FF0000 gives alpha 0x80.
            byte alpha = (byte)(((argb >> 24) & 0xff) | AlphaMask);
            int red = (byte)((argb >> 16) & 0xff);
            int green = (byte)((argb >> 8) & 0xff);
            int blue = (byte)(argb & 0xff);
            return Color.FromArgb(alpha, red, green, blue);
        }
        public static Color GetColor(string Name, string color, string Id)
        {
            bool andAlpha;
            Color result;
            try
            {
                andAlpha = Name.StartsWith("Back");
                if (string.IsNullOrEmpty(color))
                {
                    result = andAlpha ? Color.White : Color.Black;
                }
                else
                {
                    if (color[0] == ' ')
                        color = color.TrimStart();
                    // Color enum.. likely to happen.
                    if (char.IsLetter(color[0]))
                    {
                        result = Color.FromName(color);
                    }
                    else if (color.IndexOf(',') >= 0)
                    {   // ARGB, separated by comma
                        string[] argb = color.Split(',');
                        // Alpha comes first, as GetArgbString writes it; fewer than four parts or
                        // a non-number throws and lands in the catch below.
                        result = Color.FromArgb(int.Parse(argb[0]), int.Parse(argb[1]), int.Parse(argb[2]), int.Parse(argb[3]));
                    }

                    else
                    {
                        uint val;
                        bool HasHashTab = color[0] == '#';
                        // "#RRGGBB" holds no alpha byte, so it is opaque. Plain decimal text is
                        // parsed with the current culture.
                        if (HasHashTab && color.Length != 7 ||
                            !uint.TryParse(HasHashTab ? color.Substring(1) : color, HasHashTab ? NumberStyles.HexNumber : NumberStyles.Integer, CultureInfo.CurrentCulture, out val))
                        {   // if can't parse then assign WHITE for backgounr or BLACK for any other color.
                            result = andAlpha ? Color.White : Color.Black;
                        }
                        else
                        {
                            // Only decimal values for "Back" properties keep their top byte as
                            // alpha: 4294901760 (0xFFFF0000) gives opaque red, while 16711680
                            // gives transparent red for a background.
                            int alpha = andAlpha && !HasHashTab ? (byte)((val >> 24) & 0xff) : 255;
                            int red = (byte)((val >> 16) & 0xff);
                            int green = (byte)((val >> 8) & 0xff);
                            int blue = (byte)(val & 0xff);
                            result = Color.FromArgb(alpha, red, green, blue);
                        }
                    }
                }
            }
            catch
            {
                // Any failure, including a null Name, comes out as one exception naming Id, Name
                // and color.
                throw new Exception(string.Format("Error evaluating color {0} {1} {2}", Id, Name, color));
            }
            return result;
        }
        public static string GetArgbString(Color c)
        {
            return string.Format("{0},{1},{2},{3}", c.A, c.R, c.G, c.B);
        }

        private static uint ShiftColor(uint Color, byte bits)
        {
            return Color << bits;
        }
        public static long GetIntColor(Color c)
        {
            // Shifting as uint keeps the result non-negative, so opaque white gives 4294967295.
            return ShiftColor(c.A, 24) + ShiftColor(c.R, 16) + ShiftColor(c.G, 8) + c.B;
        }
    }
}

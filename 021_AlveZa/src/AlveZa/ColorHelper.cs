namespace AlveZa
{
    using System;
    using System.Drawing;

    /// <summary>
    /// A helper class to ease the handling of colors
    /// </summary>
    public class ColorHelper
    {
        /// <summary>
        /// Gets a color for an argb to int64 value
        /// </summary>
        /// <param name="argb">The argb.</param>
        /// <param name="AlphaMask">The alpha mask.</param>
        /// <returns></returns>
        public static Color GetColor(long argb, byte AlphaMask = 255)
        {
            // The mask is ORed into the stored alpha. The default of 255 always gives an opaque
            // colour, while 0 keeps the stored alpha: 0x7F008000 gives A=255 or A=127.
            byte A = (byte)(((ulong)(argb >> 24) & 255) | AlphaMask);
            int R = (byte)((argb >> 16) & 255);
            int G = (byte)((argb >> 8) & 255);
            int B = (byte)((argb) & 255);
            return Color.FromArgb(A, R, G, B);
        }

        /// <summary>
        /// Gets a color from a string value eg. LightRed or #AARRGGBB or DarkRed or Red or Black or White or #7F008000
        /// </summary>
        /// <param name="Name">Backcolor or Forecolor</param>
        /// <param name="color">valid .Net color or hex equivalent</param>
        /// <param name="Id">Id of the control (used for error message only)</param>
        /// <returns></returns>
        public static Color GetColor(string Name, string color, string Id)
        {
            try
            {
                // A null Name throws here and is rethrown below as the generic error.
                bool IsBack = Name.StartsWith("Back"); // either BackColor or BackgroundColor
                if (string.IsNullOrEmpty(color))
                {
                    return IsBack ? Color.White : Color.Black;
                }
                if (color[0] == ' ') color = color.TrimStart();
                if (char.IsLetter(color[0])) return Color.FromName(color); // Eg Red   

                if (color.IndexOf(',') >= 0)
                {
                    // comma separated values ARGB
                    var clrs = color.Split(',');
                    // Order is A,R,G,B, the same format GetArgbString writes. Fewer than four
                    // parts, or values outside 0-255, throw.
                    return Color.FromArgb(int.Parse(clrs[0]), int.Parse(clrs[1]), int.Parse(clrs[2]), int.Parse(clrs[3]));
                }

                // now it is a number like #abc or #7F008000
                bool hash = color[0] == '#';
                // With '#', six or eight hex digits are accepted; any other length gets the default
                // colour.
                if (hash && color.Length != 7 && color.Length != 9)
                {
                    return IsBack ? Color.White : Color.Black;
                }
                uint ucolor;
                if (!uint.TryParse(hash ? color.Substring(1) : color, hash ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out ucolor))
                {
                    return IsBack ? Color.White : Color.Black;
                }
                // Foreground colours and "#RRGGBB" are always opaque. Other background colours take
                // alpha from the top byte: "#7F008000" or decimal "2130739200" gives A=127, G=128.
                int A = IsBack && !(hash && color.Length == 7) ? (byte)((ucolor >> 24) & 255) : 255;
                int R = (byte)((ucolor >> 16) & 255);
                int G = (byte)((ucolor >> 8) & 255);
                int B = (byte)((ucolor) & 255);
                return Color.FromArgb(A, R, G, B);
            }
            catch
            {
                // The original exception is not attached; only Id, Name and colour text are
                // reported.
                throw new Exception(string.Format("Error evaluating color {0} {1} {2}", Id, Name, color));
            }
        }

        /// <summary>
        /// Gets an argb string out of a Color object.
        /// </summary>
        /// <param name="c">The c.</param>
        /// <returns></returns>
        public static string GetArgbString(Color c)
        {
            return string.Format("{0},{1},{2},{3}", c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// Shifts a color.
        /// </summary>
        /// <param name="Color">The color.</param>
        /// <param name="bits">The bits.</param>
        /// <returns></returns>
        private static uint ShiftColor(uint Color, byte bits)
        {
            return Color << bits;
        }

        /// <summary>
        /// Gets an int64 number out of the Color object.
        /// </summary>
        /// <param name="c">The color object.</param>
        /// <returns></returns>
        public static long GetIntColor(Color c)
        {
            // The sum always fits in 32 bits and is never negative. For example, A=255, G=128
            // gives 4278222848 (0xFF008000).
            return (ColorHelper.ShiftColor(c.A, 24) + ColorHelper.ShiftColor(c.R, 16) + ColorHelper.ShiftColor(c.G, 8) + c.B);
        }
    }
}

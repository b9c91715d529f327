using System;
using System.Drawing;

namespace AlveZa.ReportDesignLibrary
{
    /// <summary>Draws a field in a printer's device font (ControlProperties.DeviceFont).</summary>
    internal static class FontRenderer
    {
        internal static void DrawText(Graphics graphics, string text, string deviceFont, float fontSize, RectangleF box, StringFormat format, Color foreColor, Color backColor)
        {
            if (backColor.A != 0)
                using (var back = new SolidBrush(backColor))
                    graphics.FillRectangle(back, box);
            using (var font = new Font(deviceFont, fontSize, FontStyle.Regular, GraphicsUnit.Point))
            using (var brush = new SolidBrush(foreColor))
                graphics.DrawString(text, font, brush, box, format);
        }
    }

    internal static class GraphicsHelper
    {
        private static float screenDpiX;

        /// <summary>Horizontal dpi of the screen (96 where no screen can be asked).</summary>
        internal static float ScreenDpiX
        {
            get
            {
                if (screenDpiX == 0)
                {
                    try
                    {
                        using (var g = Graphics.FromHwnd(IntPtr.Zero))
                            screenDpiX = g.DpiX;
                    }
                    catch (Exception)
                    {
                        screenDpiX = 96f;
                    }
                }
                return screenDpiX;
            }
        }
    }
}

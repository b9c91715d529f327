using System.Drawing;

namespace AlveZa
{
    /// <summary>
    /// One line of the converter's log (ReportConvert.Log), in the colour the window shows it in.
    /// </summary>
    public class LogTxt
    {
        public Color Color;
        public string Text;

        public LogTxt(Color color, string text)
        {
            Color = color;
            Text = text;
        }
    }
}

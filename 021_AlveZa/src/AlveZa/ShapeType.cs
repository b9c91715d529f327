/*
 * Lists the drawable shape kinds; None comes first, so it has value zero and is the default for
 * any unset ShapeType.
 */
using System.Windows;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Windows.Resources;


namespace AlveZa
{
    public enum ShapeType
    {
        None,
        Rectangle,
        RoundedRectangle,
        Oval,
        Triangle,
        NW_Line,
        NE_Line,
        VertLine,
        HorzLine
    }

}

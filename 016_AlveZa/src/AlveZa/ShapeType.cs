/*
 * Declares the shape kinds as an enum: None, four closed shapes, then four line members.
 */
namespace AlveZa
{
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Effects;

    using Drawing = System.Drawing;
    using Win32 = System.Windows; //wpf
    using Forms = System.Windows.Forms;
    using Media = System.Windows.Media;

    using AlveZa;

    public enum ShapeType
    {
        /// <summary>
        /// Being first, None has value zero, so it is what any unassigned ShapeType field or array
        /// element holds.
        /// </summary>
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

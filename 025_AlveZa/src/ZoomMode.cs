/*
 * Defines five zoom modes, numbered from zero in declared order, so ActualSize is 0 and Custom is
 * 4.
 */
namespace AlveZa
{
    public enum ZoomMode
    {
        ActualSize,
        FullPage,
        PageWidth,
        TwoPages,
        Custom,
    }
}

/*
 * Plain mutable holder for a number, a floating-point bounds rectangle, an integer clip rectangle
 * and a base URI; each property reads and writes its own backing field with no validation.
 */
using System;

sealed class LayoutState
{
    private int code;
    private System.Drawing.RectangleF r;
    private System.Drawing.Rectangle figureRect;
    private Uri uri;

    public int Number
    {
        get { return code; }
        set { code = value; }
    }

    public System.Drawing.RectangleF Bounds
    {
        get { return r; }
        set { r = value; }
    }

    public System.Drawing.Rectangle ClipBounds
    {
        get { return figureRect; }
        set { figureRect = value; }
    }

    public Uri BaseUri
    {
        get { return uri; }
        set { uri = value; }
    }
}

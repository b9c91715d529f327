/*
 * Holds placement data for one report image: its index, its bounds on the page in floating-point
 * units, an integer clipping rectangle and the URI it came from. The getters and setters store
 * values as given, with no checks.
 */
using System;
using System.Drawing;

internal sealed class ReportImageInfo
{
    private int index;
    private RectangleF pageBounds;
    private Rectangle clipBounds;
    private Uri sourceUri;

    /// <summary>
    /// Rectangles are structs, so this object keeps its own copies, and later changes to the
    /// caller's values do not reach it.
    /// </summary>
    public ReportImageInfo(int index, RectangleF pageBounds, Rectangle clipBounds, Uri sourceUri)
    {
        this.index = index;
        this.pageBounds = pageBounds;
        this.clipBounds = clipBounds;
        this.sourceUri = sourceUri;
    }

    public int GetIndex()
    {
        return this.index;
    }

    public void SetIndex(int value)
    {
        this.index = value;
    }

    public RectangleF GetPageBounds()
    {
        return this.pageBounds;
    }

    public void SetPageBounds(RectangleF value)
    {
        this.pageBounds = value;
    }

    public Rectangle GetClipBounds()
    {
        return this.clipBounds;
    }

    public void SetClipBounds(Rectangle value)
    {
        this.clipBounds = value;
    }

    public Uri GetSourceUri()
    {
        return this.sourceUri;
    }

    public void SetSourceUri(Uri value)
    {
        this.sourceUri = value;
    }
}

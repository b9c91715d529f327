// Stand-in for DevExpress.Drawing (DXFont, DXBrush, DXSolidBrush, DXImage/DXBitmap, Settings.DrawingEngine):
// thin wrappers over System.Drawing, written from the engine's calls.
using System;
using System.Drawing;

namespace DevExpress.Drawing
{
    /// <summary>A font as the engine hands it around; explicit casts join it to System.Drawing.Font.</summary>
    public class DXFont : IDisposable
    {
        private Font gdiFont;

        public DXFont(string name, float size) : this(name, size, FontStyle.Regular, GraphicsUnit.Point) { }

        public DXFont(string name, float size, FontStyle style) : this(name, size, style, GraphicsUnit.Point) { }

        public DXFont(string name, float size, FontStyle style, GraphicsUnit unit)
        {
            Name = name;
            Size = size;
            Style = style;
            Unit = unit;
        }

        public string Name { get; }
        public float Size { get; }
        public FontStyle Style { get; }
        public GraphicsUnit Unit { get; }
        public bool Bold => (Style & FontStyle.Bold) != 0;
        public bool Italic => (Style & FontStyle.Italic) != 0;
        public bool Underline => (Style & FontStyle.Underline) != 0;
        public bool Strikeout => (Style & FontStyle.Strikeout) != 0;

        /// <summary>The size in points, whatever unit the font was made in.</summary>
        public float SizeInPoints
        {
            get
            {
                switch (Unit)
                {
                    case GraphicsUnit.Inch: return Size * 72f;
                    case GraphicsUnit.Millimeter: return Size * 72f / 25.4f;
                    case GraphicsUnit.Document: return Size * 72f / 300f;
                    case GraphicsUnit.Pixel:
                    case GraphicsUnit.World:
                    case GraphicsUnit.Display: return Size * 72f / 96f;
                    default: return Size;
                }
            }
        }

        public static explicit operator Font(DXFont font)
        {
            if (font == null)
                return null;
            return font.gdiFont ?? (font.gdiFont = new Font(font.Name, font.Size, font.Style, font.Unit));
        }

        /// <summary>The GDI+ font is kept, so a cast back gives the same font (private font families included).</summary>
        public static explicit operator DXFont(Font font)
        {
            if (font == null)
                return null;
            return new DXFont(font.FontFamily.Name, font.Size, font.Style, font.Unit) { gdiFont = font };
        }

        public void Dispose()
        {
        }

        public override string ToString() => string.Format("{0}, {1}{2}, {3}", Name, Size, Unit, Style);
    }

    public abstract class DXBrush : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class DXSolidBrush : DXBrush
    {
        public DXSolidBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class DXImage : IDisposable
    {
        internal DXImage(Image image) { Image = image; }
        internal Image Image { get; }
        public int Width => Image.Width;
        public int Height => Image.Height;
        public void Dispose() { Image.Dispose(); }
    }

    public class DXBitmap : DXImage
    {
        internal DXBitmap(Bitmap bitmap) : base(bitmap) { }
    }

    public enum DrawingEngine
    {
        Default,
        GdiPlus,
        Skia
    }

    /// <summary>Which drawing engine the library draws with. Here every path draws with GDI+ (libgdiplus under Mono).</summary>
    public static class Settings
    {
        public static DrawingEngine DrawingEngine { get; set; } = DrawingEngine.Default;
    }
}

namespace DevExpress.Drawing.Extensions
{
    public static class DXImageExtensions
    {
        public static Image ConvertToGdiPlusImage(this DXImage image) => image?.Image;
    }
}

// Stand-in for the DevExpress WinForms controls the special report controls draw through (barcode, chart,
// gauge, sparkline): plain off-screen objects with a size, colours and a font that paint themselves into a
// bitmap with GDI+. They are no WinForms controls, so they draw without a display.
using System;
using System.Drawing;

namespace DevExpress.Utils
{
    public enum HorzAlignment { Default, Near, Center, Far }

    public enum VertAlignment { Default, Top, Center, Bottom }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles { Default, NoBorder, Simple, Flat, HotFlat, UltraFlat, Style3D, Office2003 }
}

namespace DevExpress.XtraEditors
{
    public abstract class BaseControl : IDisposable
    {
        private Size size;

        protected BaseControl() { size = DefaultSize; }

        protected virtual Size DefaultSize => new Size(100, 100);

        public Size Size { get => size; set => size = value; }
        public int Width { get => size.Width; set => size.Width = value; }
        public int Height { get => size.Height; set => size.Height = value; }
        public Font Font { get; set; } = new Font("Arial", 8.25f);
        public Color ForeColor { get; set; } = Color.Black;
        public Color BackColor { get; set; } = Color.White;
        public virtual string Text { get; set; } = string.Empty;
        public Controls.BorderStyles BorderStyle { get; set; } = Controls.BorderStyles.Default;

        /// <summary>Paints the control into the bitmap's rectangle.</summary>
        public void DrawToBitmap(Bitmap bitmap, Rectangle bounds)
        {
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var back = new SolidBrush(BackColor))
                    g.FillRectangle(back, bounds);
                Paint(g, bounds);
                if (BorderStyle != Controls.BorderStyles.NoBorder)
                    using (var pen = new Pen(Color.Gray))
                        g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
            }
        }

        protected abstract void Paint(Graphics g, Rectangle bounds);

        public virtual void Dispose() { }
    }
}

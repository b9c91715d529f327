// Stand-in for DevExpress.XtraCharts.ChartControl: reads the series, their value columns, view kind and the
// titles from the chart's saved layout XML (any element carrying value data members is a series), and
// draws bar, line, area, point or pie charts with GDI+.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DevExpress.XtraCharts
{
    public class ChartFontHolder
    {
        public Font Font { get; set; } = new Font("Arial", 8f);
    }

    public class SeriesLabel : ChartFontHolder { }

    public class Legend : ChartFontHolder { }

    public class Title : ChartFontHolder
    {
        public string Text { get; set; }
    }

    public class AxisTitle : ChartFontHolder
    {
        public string Text { get; set; }
    }

    public class AxisLabel : ChartFontHolder { }

    public class Axis
    {
        public AxisTitle Title { get; } = new AxisTitle();
        public AxisLabel Label { get; } = new AxisLabel();
    }

    public class Diagram { }

    public class XYDiagram : Diagram
    {
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class SeriesPoint
    {
        public SeriesPoint(object argument, params object[] values)
        {
            Argument = argument;
            Values = values.Select(v => v == null || v is DBNull ? 0.0 : Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray();
        }

        public object Argument { get; }
        public double[] Values { get; }
    }

    public class SeriesPointCollection : IEnumerable<SeriesPoint>
    {
        private readonly List<SeriesPoint> points = new List<SeriesPoint>();
        public void Add(SeriesPoint point) => points.Add(point);
        public int Count => points.Count;
        public IEnumerator<SeriesPoint> GetEnumerator() => points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ViewType { Bar, Line, Area, Point, Pie }

    public class Series
    {
        public Series(string name, ViewType view)
        {
            Name = name;
            View = view;
        }

        public string Name { get; set; }
        public ViewType View { get; set; }
        public SeriesLabel Label { get; } = new SeriesLabel();
        public List<string> ValueDataMembers { get; } = new List<string>();
        public SeriesPointCollection Points { get; } = new SeriesPointCollection();
    }

    public class ChartControl : DevExpress.XtraEditors.BaseControl
    {
        private static readonly Color[] Palette = { Color.SteelBlue, Color.DarkOrange, Color.SeaGreen, Color.Firebrick, Color.MediumPurple, Color.Goldenrod, Color.Teal, Color.SlateGray };

        public List<Series> Series { get; } = new List<Series>();
        public List<Title> Titles { get; } = new List<Title>();
        public Legend Legend { get; } = new Legend();
        public Diagram Diagram { get; private set; } = new XYDiagram();
        public string SeriesDataMember { get; set; }

        /// <summary>Takes the series, the argument column and the titles from a saved chart layout.</summary>
        public void LoadFromStream(Stream stream)
        {
            var root = XDocument.Load(stream).Root;
            Series.Clear();
            Titles.Clear();
            SeriesDataMember = Attribute(root, "SeriesDataMember") ?? root.Descendants().Select(e => Attribute(e, "ArgumentDataMember")).FirstOrDefault(a => a != null);
            foreach (var element in root.Descendants())
            {
                var values = element.Attributes().FirstOrDefault(a => a.Name.LocalName.StartsWith("ValueDataMembers", StringComparison.Ordinal));
                if (values != null)
                {
                    var text = string.Join(" ", element.DescendantsAndSelf().SelectMany(e => e.Attributes()).Where(a => a.Name.LocalName.IndexOf("Type", StringComparison.Ordinal) >= 0 || a.Name.LocalName == "View").Select(a => a.Value));
                    var view = text.IndexOf("Pie", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Doughnut", StringComparison.OrdinalIgnoreCase) >= 0 ? ViewType.Pie
                        : text.IndexOf("Area", StringComparison.OrdinalIgnoreCase) >= 0 ? ViewType.Area
                        : text.IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Spline", StringComparison.OrdinalIgnoreCase) >= 0 ? ViewType.Line
                        : text.IndexOf("Point", StringComparison.OrdinalIgnoreCase) >= 0 ? ViewType.Point : ViewType.Bar;
                    var series = new Series(Attribute(element, "Name") ?? "Series " + (Series.Count + 1), view);
                    series.ValueDataMembers.AddRange(values.Value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()));
                    Series.Add(series);
                }
                else if (element.Parent != null && element.Parent.Name.LocalName.IndexOf("Titles", StringComparison.Ordinal) >= 0 && Attribute(element, "Text") != null)
                    Titles.Add(new Title { Text = Attribute(element, "Text") });
            }
        }

        private static string Attribute(XElement e, string name) => e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

        public void ExportToImage(Stream stream, ImageFormat format)
        {
            using (var bitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height)))
            {
                DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(stream, format);
            }
            if (stream.CanSeek)
                stream.Position = 0;
        }

        protected override void Paint(Graphics g, Rectangle bounds)
        {
            RectangleF area = bounds;
            using (var text = new SolidBrush(ForeColor))
            {
                foreach (var title in Titles)
                {
                    var size = g.MeasureString(title.Text, title.Font);
                    g.DrawString(title.Text, title.Font, text, area.X + (area.Width - size.Width) / 2, area.Y);
                    area.Y += size.Height;
                    area.Height -= size.Height;
                }
                var legendHeight = Series.Count > 1 || Series.Any(s => s.View == ViewType.Pie) ? Legend.Font.GetHeight(g) + 4 : 0;
                area.Height -= legendHeight;
                var pie = Series.FirstOrDefault(s => s.View == ViewType.Pie);
                if (pie != null)
                    DrawPie(g, area, pie);
                else
                    DrawXY(g, area, text);
                // The legend: one entry a series, or a slice for a pie.
                float x = bounds.X + 4, y = area.Bottom + 2;
                var entries = pie != null ? pie.Points.Select(p => Convert.ToString(p.Argument, CultureInfo.CurrentCulture)).ToList() : Series.Select(s => s.Name).ToList();
                if (legendHeight > 0)
                    for (int i = 0; i < entries.Count; i++)
                    {
                        using (var brush = new SolidBrush(Palette[i % Palette.Length]))
                            g.FillRectangle(brush, x, y + 2, legendHeight - 8, legendHeight - 8);
                        x += legendHeight - 4;
                        g.DrawString(entries[i], Legend.Font, text, x, y);
                        x += g.MeasureString(entries[i], Legend.Font).Width + 8;
                    }
            }
        }

        private void DrawPie(Graphics g, RectangleF area, Series series)
        {
            var total = series.Points.Sum(p => Math.Abs(p.Values.FirstOrDefault()));
            if (total <= 0)
                return;
            var side = Math.Min(area.Width, area.Height) - 8;
            var box = new RectangleF(area.X + (area.Width - side) / 2, area.Y + (area.Height - side) / 2, side, side);
            float start = -90;
            int i = 0;
            foreach (var point in series.Points)
            {
                var sweep = (float)(Math.Abs(point.Values.FirstOrDefault()) / total * 360);
                using (var brush = new SolidBrush(Palette[i++ % Palette.Length]))
                    g.FillPie(brush, box.X, box.Y, box.Width, box.Height, start, sweep);
                start += sweep;
            }
        }

        private void DrawXY(Graphics g, RectangleF area, Brush text)
        {
            var arguments = Series.SelectMany(s => s.Points.Select(p => Convert.ToString(p.Argument, CultureInfo.CurrentCulture))).Distinct().ToList();
            var all = Series.SelectMany(s => s.Points.SelectMany(p => p.Values)).DefaultIfEmpty(0).ToList();
            double max = Math.Max(0, all.Max()), min = Math.Min(0, all.Min());
            if (max == min)
                max = min + 1;
            var labelFont = (Diagram as XYDiagram)?.AxisX.Label.Font ?? Font;
            var labelHeight = labelFont.GetHeight(g);
            var valueWidth = g.MeasureString(max.ToString("G6", CultureInfo.CurrentCulture), labelFont).Width;
            var plot = new RectangleF(area.X + valueWidth + 4, area.Y + 4, Math.Max(1, area.Width - valueWidth - 8), Math.Max(1, area.Height - labelHeight - 8));
            float Y(double v) => (float)(plot.Bottom - (v - min) / (max - min) * plot.Height);
            using (var axis = new Pen(Color.Gray))
            {
                g.DrawLine(axis, plot.Left, plot.Top, plot.Left, plot.Bottom);
                g.DrawLine(axis, plot.Left, Y(0), plot.Right, Y(0));
            }
            g.DrawString(max.ToString("G6", CultureInfo.CurrentCulture), labelFont, text, area.X, plot.Top - labelHeight / 2);
            g.DrawString(min.ToString("G6", CultureInfo.CurrentCulture), labelFont, text, area.X, plot.Bottom - labelHeight / 2);
            if (arguments.Count == 0)
                return;
            float slot = plot.Width / arguments.Count;
            for (int a = 0; a < arguments.Count; a++)
                g.DrawString(arguments[a], labelFont, text, new RectangleF(plot.Left + a * slot, plot.Bottom + 2, slot, labelHeight), new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
            var bars = Series.Where(s => s.View == ViewType.Bar).ToList();
            for (int s = 0; s < Series.Count; s++)
            {
                var series = Series[s];
                var color = Palette[s % Palette.Length];
                var points = series.Points.Select(p => new PointF(plot.Left + (arguments.IndexOf(Convert.ToString(p.Argument, CultureInfo.CurrentCulture)) + 0.5f) * slot, Y(p.Values.FirstOrDefault()))).ToArray();
                using (var brush = new SolidBrush(color))
                using (var pen = new Pen(color, Math.Max(1f, Height / 150f)))
                {
                    switch (series.View)
                    {
                        case ViewType.Bar:
                            int b = bars.IndexOf(series);
                            float barWidth = slot * 0.8f / bars.Count;
                            foreach (var p in points)
                            {
                                float x = p.X - slot * 0.4f + b * barWidth, top = Math.Min(p.Y, Y(0));
                                g.FillRectangle(brush, x, top, Math.Max(1, barWidth - 1), Math.Abs(Y(0) - p.Y));
                            }
                            break;
                        case ViewType.Area:
                            if (points.Length > 1)
                                g.FillPolygon(brush, new[] { new PointF(points[0].X, Y(0)) }.Concat(points).Concat(new[] { new PointF(points[points.Length - 1].X, Y(0)) }).ToArray());
                            break;
                        case ViewType.Line:
                            if (points.Length > 1)
                                g.DrawLines(pen, points);
                            break;
                        default:
                            foreach (var p in points)
                                g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6);
                            break;
                    }
                }
            }
        }
    }
}

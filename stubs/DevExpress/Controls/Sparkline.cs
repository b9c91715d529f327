// Stand-in for DevExpress.XtraEditors.SparklineEdit and DevExpress.Sparkline views: a small line, area,
// bar or win/loss chart of the edit value drawn with GDI+.
using System;
using System.Drawing;
using System.Linq;
using DevExpress.Sparkline;

namespace DevExpress.Sparkline
{
    public abstract class SparklineViewBase
    {
        public Color Color { get; set; } = Color.Red;
        public float LineWidth { get; set; } = 1f;
        internal abstract void Paint(Graphics g, RectangleF box, double[] values);
    }

    public class LineSparklineView : SparklineViewBase
    {
        internal override void Paint(Graphics g, RectangleF box, double[] values)
        {
            var points = DevExpress.XtraEditors.SparklineEdit.Points(box, values);
            if (points.Length > 1)
                using (var pen = new Pen(Color, LineWidth))
                    g.DrawLines(pen, points);
        }
    }

    public class AreaSparklineView : SparklineViewBase
    {
        internal override void Paint(Graphics g, RectangleF box, double[] values)
        {
            var points = DevExpress.XtraEditors.SparklineEdit.Points(box, values);
            if (points.Length < 2)
                return;
            using (var brush = new SolidBrush(Color.FromArgb(128, Color)))
                g.FillPolygon(brush, new[] { new PointF(points[0].X, box.Bottom) }.Concat(points).Concat(new[] { new PointF(points[points.Length - 1].X, box.Bottom) }).ToArray());
            using (var pen = new Pen(Color, LineWidth))
                g.DrawLines(pen, points);
        }
    }

    public class BarSparklineView : SparklineViewBase
    {
        internal override void Paint(Graphics g, RectangleF box, double[] values)
        {
            if (values.Length == 0)
                return;
            double max = Math.Max(0, values.Max()), min = Math.Min(0, values.Min());
            if (max == min) max = min + 1;
            float slot = box.Width / values.Length;
            float zero = (float)(box.Bottom - (0 - min) / (max - min) * box.Height);
            using (var brush = new SolidBrush(Color))
                for (int i = 0; i < values.Length; i++)
                {
                    float y = (float)(box.Bottom - (values[i] - min) / (max - min) * box.Height);
                    g.FillRectangle(brush, box.X + i * slot + slot * 0.1f, Math.Min(y, zero), slot * 0.8f, Math.Abs(zero - y));
                }
        }
    }

    public class WinLossSparklineView : SparklineViewBase
    {
        public Color NegativePointColor { get; set; } = Color.Gray;

        internal override void Paint(Graphics g, RectangleF box, double[] values)
        {
            if (values.Length == 0)
                return;
            float slot = box.Width / values.Length, half = box.Height / 2;
            using (var win = new SolidBrush(Color))
            using (var loss = new SolidBrush(NegativePointColor))
                for (int i = 0; i < values.Length; i++)
                    if (values[i] != 0)
                        g.FillRectangle(values[i] > 0 ? win : loss, box.X + i * slot + slot * 0.1f, values[i] > 0 ? box.Y : box.Y + half, slot * 0.8f, half);
        }
    }
}

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItemSparklineEdit
    {
        public SparklineViewBase View { get; set; } = new LineSparklineView();
    }
}

namespace DevExpress.XtraEditors
{
    public class SparklineEdit : BaseControl
    {
        public Repository.RepositoryItemSparklineEdit Properties { get; } = new Repository.RepositoryItemSparklineEdit();

        /// <summary>The values to draw (an array of numbers).</summary>
        public object EditValue { get; set; }

        protected override void Paint(Graphics g, Rectangle bounds)
        {
            var values = (EditValue as System.Collections.IEnumerable)?.Cast<object>().Select(v => Convert.ToDouble(v)).ToArray() ?? new double[0];
            Properties.View?.Paint(g, RectangleF.Inflate(bounds, -2, -2), values);
        }

        internal static PointF[] Points(RectangleF box, double[] values)
        {
            if (values.Length == 0)
                return new PointF[0];
            double max = values.Max(), min = values.Min();
            if (max == min) { max += 1; min -= 1; }
            float step = values.Length > 1 ? box.Width / (values.Length - 1) : 0;
            return values.Select((v, i) => new PointF(box.X + i * step, (float)(box.Bottom - (v - min) / (max - min) * box.Height))).ToArray();
        }
    }
}

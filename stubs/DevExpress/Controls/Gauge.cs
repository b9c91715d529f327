// Stand-in for DevExpress.XtraGauges: circular (arc) and linear gauges with one scale and one needle or
// level bar, drawn with GDI+; the arc's swept part is fitted into the control.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using DevExpress.XtraGauges.Core.Base;
using DevExpress.XtraGauges.Core.Model;
using DevExpress.XtraGauges.Win.Gauges.Circular;
using DevExpress.XtraGauges.Win.Gauges.Linear;

namespace DevExpress.XtraGauges.Core.Base
{
    public struct PointF2D
    {
        public PointF2D(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
    }
}

namespace DevExpress.XtraGauges.Core.Model
{
    public enum ScaleOrientation { Horizontal, Vertical }

    public abstract class ScaleBase
    {
        public float MinValue { get; set; }
        public float MaxValue { get; set; } = 100f;
        public float Value { get; set; }
        public Color Color { get; set; } = Color.SteelBlue;

        internal float Fraction => MaxValue == MinValue ? 0 : Math.Max(0, Math.Min(1, (Value - MinValue) / (MaxValue - MinValue)));
    }

    /// <summary>An arc scale in a 250 x 250 model space; angles in degrees, clockwise from three o'clock.</summary>
    public class ArcScale : ScaleBase
    {
        public float StartAngle { get; set; } = -240f;
        public float EndAngle { get; set; } = 60f;
        public float RadiusX { get; set; } = 107f;
        public float RadiusY { get; set; } = 107f;
        public PointF2D Center { get; set; } = new PointF2D(125f, 125f);
    }

    public class LinearScale : ScaleBase { }
}

namespace DevExpress.XtraGauges.Win.Gauges.Circular
{
    public class ArcScaleComponent : ArcScale { }

    public class CircularGauge
    {
        public List<ArcScaleComponent> Scales { get; } = new List<ArcScaleComponent>();
        internal bool HasNeedle { get; private set; }

        public ArcScaleComponent AddScale()
        {
            var scale = new ArcScaleComponent();
            Scales.Add(scale);
            return scale;
        }

        public void AddNeedle() => HasNeedle = true;
    }
}

namespace DevExpress.XtraGauges.Win.Gauges.Linear
{
    public class LinearScaleComponent : LinearScale { }

    public class LinearGauge
    {
        public ScaleOrientation Orientation { get; set; } = ScaleOrientation.Vertical;
        public List<LinearScaleComponent> Scales { get; } = new List<LinearScaleComponent>();
        internal bool HasLevel { get; private set; }

        public LinearScaleComponent AddScale()
        {
            var scale = new LinearScaleComponent();
            Scales.Add(scale);
            return scale;
        }

        public void AddLevel() => HasLevel = true;
    }
}

namespace DevExpress.XtraGauges.Win
{
    public class GaugeControl : DevExpress.XtraEditors.BaseControl
    {
        private readonly List<object> gauges = new List<object>();

        public CircularGauge AddCircularGauge()
        {
            var gauge = new CircularGauge();
            gauges.Add(gauge);
            return gauge;
        }

        public LinearGauge AddLinearGauge()
        {
            var gauge = new LinearGauge();
            gauges.Add(gauge);
            return gauge;
        }

        protected override void Paint(Graphics g, Rectangle bounds)
        {
            foreach (var gauge in gauges)
            {
                if (gauge is CircularGauge circular)
                    foreach (var scale in circular.Scales)
                        PaintArc(g, bounds, scale, circular.HasNeedle);
                else if (gauge is LinearGauge linear)
                    foreach (var scale in linear.Scales)
                        PaintLinear(g, bounds, scale, linear.Orientation, linear.HasLevel);
            }
        }

        private void PaintArc(Graphics g, Rectangle bounds, ArcScale scale, bool needle)
        {
            // The swept arc's extent (with the centre) in model units, fitted into the control with a margin.
            float sweep = scale.EndAngle - scale.StartAngle;
            float minX = 0, maxX = 0, minY = 0, maxY = 0;
            for (int i = 0; i <= 36; i++)
            {
                double a = (scale.StartAngle + sweep * i / 36) * Math.PI / 180;
                float x = (float)Math.Cos(a), y = (float)Math.Sin(a);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            float rx = scale.RadiusX, ry = scale.RadiusY;
            float spanX = (maxX - minX) * rx, spanY = (maxY - minY) * ry;
            float zoom = Math.Min(bounds.Width * 0.9f / Math.Max(1, spanX), bounds.Height * 0.9f / Math.Max(1, spanY));
            float cx = bounds.X + bounds.Width / 2f - (minX + maxX) / 2 * rx * zoom;
            float cy = bounds.Y + bounds.Height / 2f - (minY + maxY) / 2 * ry * zoom;
            var box = new RectangleF(cx - rx * zoom, cy - ry * zoom, 2 * rx * zoom, 2 * ry * zoom);
            float thickness = Math.Max(2, Math.Min(box.Width, box.Height) * 0.08f);
            using (var track = new Pen(Color.Gainsboro, thickness))
            using (var value = new Pen(scale.Color, thickness))
            {
                g.DrawArc(track, box, scale.StartAngle, sweep);
                if (scale.Fraction > 0)
                    g.DrawArc(value, box, scale.StartAngle, sweep * scale.Fraction);
            }
            if (needle)
            {
                double a = (scale.StartAngle + sweep * scale.Fraction) * Math.PI / 180;
                using (var pen = new Pen(ForeColor, Math.Max(1, thickness / 3)) { EndCap = LineCap.Triangle })
                    g.DrawLine(pen, cx, cy, cx + (float)Math.Cos(a) * rx * zoom * 0.85f, cy + (float)Math.Sin(a) * ry * zoom * 0.85f);
                g.FillEllipse(Brushes.DimGray, cx - thickness / 2, cy - thickness / 2, thickness, thickness);
            }
            using (var font = new Font("Arial", Math.Max(6, box.Height / 12), GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(ForeColor))
            {
                var text = scale.Value.ToString("G6");
                var size = g.MeasureString(text, font);
                g.DrawString(text, font, brush, cx - size.Width / 2, Math.Min(cy + thickness, bounds.Bottom - size.Height));
            }
        }

        private void PaintLinear(Graphics g, Rectangle bounds, LinearScale scale, ScaleOrientation orientation, bool level)
        {
            var bar = RectangleF.Inflate(bounds, -bounds.Width * 0.1f, -bounds.Height * 0.1f);
            if (orientation == ScaleOrientation.Horizontal)
                bar = new RectangleF(bar.X, bar.Y + bar.Height * 0.35f, bar.Width, bar.Height * 0.3f);
            else
                bar = new RectangleF(bar.X + bar.Width * 0.35f, bar.Y, bar.Width * 0.3f, bar.Height);
            g.FillRectangle(Brushes.Gainsboro, bar);
            if (level)
            {
                var filled = orientation == ScaleOrientation.Horizontal
                    ? new RectangleF(bar.X, bar.Y, bar.Width * scale.Fraction, bar.Height)
                    : new RectangleF(bar.X, bar.Bottom - bar.Height * scale.Fraction, bar.Width, bar.Height * scale.Fraction);
                using (var brush = new SolidBrush(scale.Color))
                    g.FillRectangle(brush, filled);
            }
            using (var pen = new Pen(ForeColor))
                g.DrawRectangle(pen, bar.X, bar.Y, bar.Width, bar.Height);
        }
    }
}

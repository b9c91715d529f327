/*
 * Renders a DevExpress gauge showing one numeric value. The constructor builds a circular or
 * linear gauge with one scale and one needle or level, applies a preset arc or orientation, then
 * offers every property to the control, the gauge and the scale. The static Draw sizes the gauge
 * in device pixels and parses the text as the value. It then sets that value on the scale by
 * reflection, draws the control to a bitmap stretched into the box and disposes the control
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using DevExpress.XtraGauges.Win;
using DevExpress.XtraGauges.Win.Gauges.Circular;
using DevExpress.XtraGauges.Win.Gauges.Linear;
using DevExpress.XtraGauges.Core.Model;
using DevExpress.XtraGauges.Core.Base;
using System.Reflection;

namespace AlveZa
{
    public class Gauge
    {
        private DevExpress.XtraGauges.Win.GaugeControl Control;
        /// <summary>
        /// Scale and SubGauge are typed object because circular and linear gauges use different
        /// classes; code reaches them through casts or reflection.
        /// </summary>
        private object Scale;
        private object SubGauge;

        private string GetValueOrDefault(Dictionary<string,string> Properties, string Key, string Default)
        {
            string Value;
            if (Properties.TryGetValue(Key, out Value)) return Value;
            return Default;
        }

        public Gauge(Size size, Dictionary<string,string> Properties)
        {
            Control = new DevExpress.XtraGauges.Win.GaugeControl();
            Control.Size = size;
            string ViewType = GetValueOrDefault(Properties, "ViewType", "Circular");
            Control.BackColor = Color.White;
            Control.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            switch (ViewType)
            {
                case "Circular":
                // Any ViewType other than Linear, including a missing one, builds a circular
                // gauge.
                default:
                    SubGauge = Control.AddCircularGauge();
                    ((CircularGauge)SubGauge).AddScale();
                    ((CircularGauge)SubGauge).AddNeedle();
                    // Arc is the scale just added, and Scale keeps it for property setting and
                    // drawing.
                    ArcScaleComponent Arc = ((CircularGauge)SubGauge).Scales[0];

                    Scale = Arc;
                    // A ViewStyle outside the four presets keeps the arc as AddScale created it.
                    switch (GetValueOrDefault(Properties, "ViewStyle", "Half"))
                    {                        
                        // Half enlarges both radii by 1.8, moves the center down by 1.7 in Y and
                        // sets a 180-degree sweep from -180 to 0.
                        case"Half":
                            Arc.RadiusX = Arc.RadiusX * 1.8F;
                            Arc.RadiusY = Arc.RadiusY * 1.8F;
                            Arc.Center = new PointF2D(Arc.Center.X, Arc.Center.Y *1.7F);

                            ((ArcScale)((CircularGauge)SubGauge).Scales[0]).StartAngle = -180;
                            ((ArcScale)((CircularGauge)SubGauge).Scales[0]).EndAngle = 0;                            
                            break;

                        // ThreeFourth keeps the default radius and center and sweeps 270 degrees
                        // from -225 to 45.
                        case "ThreeFourth":
                            ((ArcScale)((CircularGauge)SubGauge).Scales[0]).StartAngle = -225;
                            ((ArcScale)((CircularGauge)SubGauge).Scales[0]).EndAngle = 45;
                            break;

                        // The quarter styles sweep 90 degrees and shift the center sideways as
                        // well as down. QuarterLeft multiplies X by 1.8 for -180 to -90, and
                        // QuarterRight by 0.2 for -90 to 0; a center X of 100 becomes 180 and 20
                        // respectively.
                        case "QuarterLeft":
                            Arc.RadiusX = Arc.RadiusX * 1.8F;
                            Arc.RadiusY = Arc.RadiusY * 1.8F;
                            Arc.Center = new PointF2D(Arc.Center.X * 1.8F, Arc.Center.Y * 1.7F);

                            ((ArcScale)((CircularGauge)SubGauge).Scales[0]).StartAngle = -180;
                            ((ArcScale)((CircularGauge)SubGauge).Scales[0]).EndAngle = -90;
                            break;

                        case "QuarterRight":
                            Arc.RadiusX = Arc.RadiusX * 1.8F;
                            Arc.RadiusY = Arc.RadiusY * 1.8F;
                            Arc.Center = new PointF2D(Arc.Center.X * 0.2F, Arc.Center.Y * 1.7F);

                            ((ArcScale)((CircularGauge)SubGauge).Scales[0]).StartAngle = -90;
                            ((ArcScale)((CircularGauge)SubGauge).Scales[0]).EndAngle = 0;
                            break;
                    }
                    break;

                case "Linear":
                    SubGauge = Control.AddLinearGauge();
                    // For a linear gauge, ViewStyle names the Orientation enum value, Horizontal
                    // by default, parsed through ControlUtils.SetValue.
                    ControlUtils.SetValue(SubGauge, "Orientation", GetValueOrDefault(Properties, "ViewStyle", "Horizontal"));
                    ((LinearGauge)SubGauge).AddScale();
                    ((LinearGauge)SubGauge).AddLevel();

                    Scale = ((LinearGauge)SubGauge).Scales[0];
                    break;
            }

            // Each key is tried on all three objects. SetValue ignores names a target lacks, so
            // one key may set a property on several of them. Minimum and Maximum are renamed to
            // MinValue and MaxValue first.
            foreach (KeyValuePair<string,string> P in Properties)
            {
                string Name = P.Key;
                switch (Name)
                {
                    case "Minimum": Name = "MinValue"; break;
                    case "Maximum": Name = "MaxValue"; break;
                }

                ControlUtils.SetValue(Control, Name, P.Value);
                ControlUtils.SetValue(SubGauge, Name, P.Value);
                ControlUtils.SetValue(Scale, Name, P.Value);
            }

        }

        private Bitmap Draw(float Value, Graphics g)
        {
            // Value is set by reflection so the same code serves both the arc scale and the linear
            // scale.
            Scale.GetType().GetProperty("Value").SetValue(Scale, Value, null);

            // The bitmap takes the resolution of the target Graphics.
            Bitmap B = new Bitmap(Control.Size.Width, Control.Size.Height,g);
            Control.DrawToBitmap(B, new Rectangle(0, 0, Control.Width, Control.Height));
            return B;
        }

        /// <summary>The engine's call: drawn through the Graphics overload on each surface of the canvas.</summary>
        internal static void Draw(RectangleF BoxF, string Text, Dictionary<string, string> Properties, MixedGraphics g, FontHelper fontHelper)
        {
            g.DrawWith(BoxF, (box, graphics) => Draw(box, Text, Properties, graphics));
        }

        public static void Draw(RectangleF BoxF, string Text, Dictionary<string, string> Properties, Graphics g)
        {
            Gauge G = new Gauge(new Size((int)(BoxF.Width *g.DpiX), (int)(BoxF.Height*g.DpiY)),Properties);

            float Value = 0;
            // Text is parsed with the current culture and any number style; unparsable text leaves
            // the value 0.
            float.TryParse(Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out Value);

            try
            {
                Bitmap B = G.Draw(Value,g);
                g.DrawImage(B, BoxF);
            }
            finally
            {
                // The control is disposed even when drawing throws.
                G.Control.Dispose();
            }
        }
    }
}

/*
 * Renders a barcode into a box given in inches. A DevExpress barcode control is sized in device
 * pixels from the box and the Graphics DPI, configured from a string dictionary, exported as an
 * EMF image and drawn at pixel coordinates. The MixedGraphics overload hands each surface's box
 * and Graphics to the Graphics overload. The dictionary must hold a parsable Symbology.Name, and
 * any key the constructor does not handle by name is set on the control through
 * ControlUtils.SetValue.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting.BarCode.Native;
using System.Drawing;
using System.Drawing.Imaging;

namespace AlveZa
{
    /// <summary>
    /// The new keyword only hides the base member, so code holding this control as a BarCodeControl
    /// still sees the base property.
    /// </summary>
    public class AlveZaBarCodeControl : BarCodeControl
    {
        // We want expose this property
        public new Size BarCodeSize { get => DefaultSize; }
    }

    public class BarCode : IDisposable
    {
        private AlveZaBarCodeControl Control;

        public BarCode(Size size, Dictionary<string,string> Properties)
        {
            Control = new AlveZaBarCodeControl();
            Control.Size = size;
            // Font size follows control height at 10 points per 100 pixels, so a control 50 pixels
            // high gets a 5-point font.
            Control.Font = new Font("Arial", 10.0F * Control.Height / 100.0F);
            Control.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            Control.ForeColor = Color.Black;
            Control.BackColor = Color.White;
            // AutoModule is off only for Code39Extended. The indexer throws KeyNotFoundException
            // when Symbology.Name is absent, and Enum.Parse throws on a name BarCodeSymbology
            // lacks.
            Control.AutoModule = (BarCodeSymbology)Enum.Parse(typeof(BarCodeSymbology), Properties["Symbology.Name"]) != BarCodeSymbology.Code39Extended;
            
            foreach (KeyValuePair<string,string> P in Properties)
            {
                switch (P.Key)
                {
                    case "ShowText":
                        // Only the exact lowercase string true turns the text on; True or any
                        // other value turns it off.
                        Control.ShowText = (P.Value == "true");
                        break;

                    case "Symbology.Name":
                        BarCodeSymbology Symbology = (BarCodeSymbology)Enum.Parse(typeof(BarCodeSymbology), P.Value);
                        Control.Symbology = BarCodeGeneratorFactory.Create(Symbology);
                        break;

                    case "HorzAlign":
                        // An alignment value outside the listed names leaves the control's
                        // alignment unchanged.
                        switch (P.Value)
                        {
                            case "Left": Control.HorizontalAlignment = DevExpress.Utils.HorzAlignment.Near; break;
                            case "Center": Control.HorizontalAlignment = DevExpress.Utils.HorzAlignment.Center; break;
                            case "Right": Control.HorizontalAlignment = DevExpress.Utils.HorzAlignment.Far; break;
                        }
                        break;

                    case "VertAlign":
                        switch (P.Value)
                        {
                            case "Top": Control.VerticalAlignment = DevExpress.Utils.VertAlignment.Top; break;
                            case "Center": Control.VerticalAlignment = DevExpress.Utils.VertAlignment.Center; break;
                            case "Bottom": Control.VerticalAlignment = DevExpress.Utils.VertAlignment.Bottom; break;
                        }
                        break;

                    case "BarCodeOrientation":
                        ControlUtils.SetValue(Control, "Orientation", P.Value);
                        break;

                    default:
                        // A dotted key reaches the symbology generator present at that moment. A
                        // Symbology.* setting therefore only survives if enumeration reaches it
                        // after Symbology.Name has replaced the generator.
                        ControlUtils.SetValue(Control, P.Key, P.Value);
                        break;
                }
            }
        }

        public void Dispose()
        {
            Control.Dispose();
        }

        /// <summary>The engine's call: drawn through the Graphics overload on each surface of the canvas.</summary>
        internal static void Draw(RectangleF BoxF, string Text, Dictionary<string, string> Properties, MixedGraphics g, float scaleFactor, FontHelper fontHelper, Font font, int pageLimit, bool notPdf)
        {
            g.DrawWith(BoxF, (box, graphics) => Draw(box, Text, Properties, graphics));
        }

        public static void Draw(RectangleF BoxF,string Text, Dictionary<string,string> Properties,Graphics g)
        {
            // A 2 by 1 inch box on a 96-DPI surface gives a 192 by 96 pixel control; the using
            // block disposes it after drawing.
            using (BarCode Bar = new BarCode(new Size((int)(BoxF.Width * g.DpiX), (int)(BoxF.Height * g.DpiY)), Properties))
            {
                try
                {
                    // Text the symbology rejects throws while being set; the rethrown exception
                    // names the text and drops the original one.
                    Bar.Control.Text = Text;
                }
                catch
                {
                    throw new Exception(string.Format("Invalid Barcode text {0}",Text));
                }
                Image Img = Bar.Control.ExportToImage(ImageFormat.Emf, (int)g.DpiX);

                GraphicsUnit OriginalPageUnit = g.PageUnit;
                // The rectangle below is in pixels, so the page unit is switched to Pixel for the
                // call and restored afterwards.
                g.PageUnit = GraphicsUnit.Pixel;           

                // The image is drawn at its own size and clipped to the box rather than stretched
                // into it.
                g.DrawImageUnscaledAndClipped(Img, new Rectangle((int)(BoxF.X * g.DpiX), (int)(BoxF.Y * g.DpiY), (int)(BoxF.Width * g.DpiX), (int)(BoxF.Height * g.DpiY)));

                g.PageUnit = OriginalPageUnit;
            }
        }
    }
}

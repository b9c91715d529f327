// Stand-in for DevExpress.XtraEditors.BarCodeControl and DevExpress.XtraPrinting.BarCode: the symbologies
// are encoded with ZXing.Net and drawn into the control's box.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using DevExpress.XtraPrinting.BarCode;
using ZXing;
using ZXing.Common;

namespace DevExpress.XtraPrinting.BarCode
{
    public enum BarCodeSymbology
    {
        Codabar, Code11, Code128, Code39, Code39Extended, Code93, Code93Extended, CodeMSI, DataMatrix, DataMatrixGS1,
        EAN128, EAN13, EAN8, GS1128, Industrial2of5, IntelligentMail, Interleaved2of5, ITF14, Matrix2of5, PDF417,
        PostNet, QRCode, UPCA, UPCE0, UPCE1, UPCSupplemental2, UPCSupplemental5, Aztec
    }

    public enum BarCodeOrientation { Normal, UpsideDown, RotateLeft, RotateRight }

    /// <summary>A symbology and its settings; the names settings are given under are kept as properties.</summary>
    public class BarCodeGeneratorBase
    {
        internal BarCodeGeneratorBase(BarCodeSymbology symbology) { Name = symbology; }

        public BarCodeSymbology Name { get; }
        public bool CalcCheckSum { get; set; } = true;
        public float WideNarrowRatio { get; set; } = 3f;
        public int ErrorCorrectionLevel { get; set; }
        public int Version { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }

        internal BarcodeFormat Format
        {
            get
            {
                switch (Name)
                {
                    case BarCodeSymbology.Codabar: return BarcodeFormat.CODABAR;
                    case BarCodeSymbology.Code39:
                    case BarCodeSymbology.Code39Extended: return BarcodeFormat.CODE_39;
                    case BarCodeSymbology.Code93:
                    case BarCodeSymbology.Code93Extended: return BarcodeFormat.CODE_93;
                    case BarCodeSymbology.CodeMSI: return BarcodeFormat.MSI;
                    case BarCodeSymbology.DataMatrix:
                    case BarCodeSymbology.DataMatrixGS1: return BarcodeFormat.DATA_MATRIX;
                    case BarCodeSymbology.EAN13: return BarcodeFormat.EAN_13;
                    case BarCodeSymbology.EAN8: return BarcodeFormat.EAN_8;
                    case BarCodeSymbology.Interleaved2of5:
                    case BarCodeSymbology.ITF14: return BarcodeFormat.ITF;
                    case BarCodeSymbology.PDF417: return BarcodeFormat.PDF_417;
                    case BarCodeSymbology.QRCode: return BarcodeFormat.QR_CODE;
                    case BarCodeSymbology.UPCA: return BarcodeFormat.UPC_A;
                    case BarCodeSymbology.UPCE0:
                    case BarCodeSymbology.UPCE1: return BarcodeFormat.UPC_E;
                    case BarCodeSymbology.Aztec: return BarcodeFormat.AZTEC;
                    case BarCodeSymbology.IntelligentMail: return BarcodeFormat.IMB;
                    default: return BarcodeFormat.CODE_128;
                }
            }
        }

        internal bool IsTwoDimensional => Format == BarcodeFormat.QR_CODE || Format == BarcodeFormat.DATA_MATRIX || Format == BarcodeFormat.PDF_417 || Format == BarcodeFormat.AZTEC;
    }
}

namespace DevExpress.XtraPrinting.BarCode.Native
{
    public static class BarCodeGeneratorFactory
    {
        public static BarCodeGeneratorBase Create(BarCodeSymbology symbology) => new BarCodeGeneratorBase(symbology);
    }
}

namespace DevExpress.XtraEditors
{
    public class BarCodeControl : BaseControl
    {
        private string text = string.Empty;
        private BitMatrix matrix;

        public bool AutoModule { get; set; } = true;
        public bool ShowText { get; set; } = true;
        public float Module { get; set; } = 2f;
        public BarCodeGeneratorBase Symbology { get; set; } = new BarCodeGeneratorBase(BarCodeSymbology.Code128);
        public DevExpress.Utils.HorzAlignment HorizontalAlignment { get; set; } = DevExpress.Utils.HorzAlignment.Center;
        public DevExpress.Utils.VertAlignment VerticalAlignment { get; set; } = DevExpress.Utils.VertAlignment.Center;
        public BarCodeOrientation Orientation { get; set; } = BarCodeOrientation.Normal;

        /// <summary>Setting text encodes it; text the symbology cannot encode throws.</summary>
        public override string Text
        {
            get => text;
            set
            {
                text = value ?? string.Empty;
                var options = new EncodingOptions { Margin = 0, PureBarcode = true, Width = 1, Height = 1 };
                if (Symbology.Format == BarcodeFormat.QR_CODE && Symbology.Version > 0)
                    options.Hints[EncodeHintType.QR_VERSION] = Symbology.Version;
                matrix = new MultiFormatWriter().encode(text, Symbology.Format, 1, 1, options.Hints);
            }
        }

        /// <summary>The barcode as a picture of the control's size at the resolution (always a bitmap here).</summary>
        public Image ExportToImage(ImageFormat format, int dpi)
        {
            var bitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            bitmap.SetResolution(dpi, dpi);
            DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            return bitmap;
        }

        protected override void Paint(Graphics g, Rectangle bounds)
        {
            if (matrix == null)
                return;
            bool sideways = Orientation == BarCodeOrientation.RotateLeft || Orientation == BarCodeOrientation.RotateRight;
            var state = g.Save();
            g.TranslateTransform(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);
            g.RotateTransform(Orientation == BarCodeOrientation.RotateRight ? 90 : Orientation == BarCodeOrientation.UpsideDown ? 180 : Orientation == BarCodeOrientation.RotateLeft ? 270 : 0);
            float w = sideways ? bounds.Height : bounds.Width, h = sideways ? bounds.Width : bounds.Height;
            float textHeight = ShowText && !Symbology.IsTwoDimensional ? Font.GetHeight(g) : 0;
            float barHeight = Math.Max(1, h - textHeight);
            float module = AutoModule || Symbology.IsTwoDimensional ? Math.Min(w / matrix.Width, Symbology.IsTwoDimensional ? barHeight / matrix.Height : float.MaxValue) : Module;
            float codeWidth = module * matrix.Width;
            float codeHeight = Symbology.IsTwoDimensional ? module * matrix.Height : barHeight;
            float left = HorizontalAlignment == DevExpress.Utils.HorzAlignment.Near ? -w / 2 : HorizontalAlignment == DevExpress.Utils.HorzAlignment.Far ? w / 2 - codeWidth : -codeWidth / 2;
            float top = VerticalAlignment == DevExpress.Utils.VertAlignment.Top ? -h / 2 : VerticalAlignment == DevExpress.Utils.VertAlignment.Bottom ? h / 2 - codeHeight - textHeight : -(codeHeight + textHeight) / 2;
            using (var brush = new SolidBrush(ForeColor))
            {
                for (int y = 0; y < matrix.Height; y++)
                    for (int x = 0; x < matrix.Width; x++)
                        if (matrix[x, y])
                            g.FillRectangle(brush, left + x * module, top + (Symbology.IsTwoDimensional ? y * module : 0), module, Symbology.IsTwoDimensional ? module : codeHeight);
                if (textHeight > 0)
                    g.DrawString(text, Font, brush, new RectangleF(left, top + codeHeight, codeWidth, textHeight), new StringFormat { Alignment = StringAlignment.Center });
            }
            g.Restore(state);
        }
    }
}

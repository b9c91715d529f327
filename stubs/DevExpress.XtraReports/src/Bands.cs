// Stand-in for the report designer library's bands and controls, with the product's AlveZa band and
// control classes (data item band, section bands, label, text box, table, image, shape, barcode).
using System;
using System.ComponentModel;
using System.Globalization;
using AlveZa;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting.BarCode.Native;

namespace DevExpress.XtraReports.UI
{
    /// <summary>A horizontal strip of the report; its height is HeightF.</summary>
    public class Band : XRControl
    {
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue(0f)]
        public override float HeightF { get { return base.HeightF; } set { base.HeightF = value; } }
    }

    /// <summary>A band that holds bands of its own: the report and the data items.</summary>
    public class XtraReportBase : Band
    {
        private BandCollection bands;

        [Browsable(false)]
        public BandCollection Bands { get { return bands ?? (bands = new BandCollection(this)); } }
    }

    /// <summary>A data item: the band of one table's records, holding its sections and nested data items.</summary>
    public class AlveZaDataItemBand : XtraReportBase
    {
        [DefaultValue(0)]
        public int Id { get; set; }

        [DefaultValue(false)]
        public bool IsVirtual { get; set; }

        /// <summary>The data item's id is the band's name.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string DataItemId { get { return Name; } set { Name = value; } }

        /// <summary>"Table" and the table number, e.g. "Table18".</summary>
        [DefaultValue(null)]
        public string DataItemTable { get; set; }

        [Browsable(false)]
        public int TableNo
        {
            get
            {
                int no;
                return DataItemTable != null && DataItemTable.StartsWith("Table", StringComparison.Ordinal)
                    && int.TryParse(DataItemTable.Substring("Table".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out no) ? no : 0;
            }
        }

        [DefaultValue(null)]
        public string DataItemLink { get; set; }

        [DefaultValue(null)]
        public string DataItemLinkReference { get; set; }

        [DefaultValue(null)]
        public string CalcFields { get; set; }
    }

    public class AlveZaBodyBand : Band { }

    public class AlveZaHeaderBand : Band
    {
        [DefaultValue(false)]
        public bool PrintOnEveryPage { get; set; }
    }

    public class AlveZaFooterBand : Band
    {
        [DefaultValue(false)]
        public bool PrintOnEveryPage { get; set; }
    }

    public class AlveZaGroupHeaderBand : Band { }

    public class AlveZaGroupFooterBand : Band { }

    public class AlveZaTransHeaderBand : Band
    {
        [DefaultValue(true)]
        public bool PrintOnEveryPage { get; set; } = true;
    }

    public class AlveZaTransFooterBand : Band
    {
        [DefaultValue(true)]
        public bool PrintOnEveryPage { get; set; } = true;
    }

    public class XRLabel : XRControl { }

    public class AlveZaLabel : XRLabel
    {
        [DefaultValue(null)]
        public string Caption { get; set; }
    }

    public class AlveZaTextBox : XRLabel { }

    public class XRTable : XRControl
    {
        [Browsable(false)]
        public XRControlCollection Rows { get { return Controls; } }

        internal override string ControlsElementName { get { return "Rows"; } }
    }

    public class AlveZaTable : XRTable { }

    public class XRTableRow : XRControl
    {
        [Browsable(false)]
        public XRControlCollection Cells { get { return Controls; } }

        internal override string ControlsElementName { get { return "Cells"; } }

        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), DefaultValue(0f)]
        public override float HeightF { get { return base.HeightF; } set { base.HeightF = value; } }
    }

    public class XRTableCell : XRControl
    {
        /// <summary>The cell's share of the row's width.</summary>
        [DefaultValue(0d)]
        public double Weight { get; set; }
    }

    public class XRPictureBox : XRControl
    {
        [DefaultValue(ImageSizeMode.Normal)]
        public ImageSizeMode Sizing { get; set; }
    }

    public class AlveZaPictureBox : XRPictureBox { }

    public class AlveZaImage : XRPictureBox
    {
        /// <summary>The image file's path.</summary>
        [DefaultValue(null)]
        public string Bitmap { get; set; }
    }

    public class XRShape : XRControl { }

    public class AlveZaShape : XRShape
    {
        [DefaultValue(ShapeType.None)]
        public ShapeType ShapeType { get; set; }
    }

    public class XRBarCode : XRControl
    {
        [TypeConverter(typeof(BarCodeGeneratorConverter))]
        public BarCodeGeneratorBase Symbology { get; set; } = new Code128Generator();

        [DefaultValue(true)]
        public bool ShowText { get; set; } = true;
    }

    public class AlveZaBarCode : XRBarCode { }
}

namespace DevExpress.XtraPrinting.BarCode.Native
{
    public enum BarCodeSymbology { Code128, Code39, EAN13, EAN8, UPCA, Interleaved2of5, DataMatrix, PDF417, QRCode }

    public static class BarCodeGeneratorFactory
    {
        public static BarCodeGeneratorBase Create(BarCodeSymbology symbology)
        {
            return symbology == BarCodeSymbology.QRCode ? new QRCodeGenerator() : (BarCodeGeneratorBase)new Code128Generator { SymbologyCode = symbology };
        }
    }

    /// <summary>Writes a generator as its symbology's name and reads it back.</summary>
    public class BarCodeGeneratorConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return BarCodeGeneratorFactory.Create((BarCodeSymbology)Enum.Parse(typeof(BarCodeSymbology), (string)value, true));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return destinationType == typeof(string) ? ((BarCodeGeneratorBase)value).SymbologyCode.ToString() : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}

namespace DevExpress.XtraPrinting.BarCode
{
    using DevExpress.XtraPrinting.BarCode.Native;

    public enum QRCodeCompactionMode { AlphaNumeric, Byte, Numeric }

    public abstract class BarCodeGeneratorBase
    {
        public virtual BarCodeSymbology SymbologyCode { get; set; }
    }

    public class Code128Generator : BarCodeGeneratorBase { }

    public class QRCodeGenerator : BarCodeGeneratorBase
    {
        public override BarCodeSymbology SymbologyCode { get { return BarCodeSymbology.QRCode; } set { } }

        public QRCodeCompactionMode CompactionMode { get; set; }
    }
}

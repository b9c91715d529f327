// Stand-in for the report designer library's control model (XRControl, its collections and styles),
// with the members the product patched into it (DataSetFieldName, the "_" appearance properties).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;
using DevExpress.XtraPrinting;

namespace DevExpress.Utils
{
    /// <summary>A point in report units (tenths of a millimetre here).</summary>
    [TypeConverter(typeof(PointFloatConverter))]
    public struct PointFloat
    {
        public PointFloat(float x, float y) { X = x; Y = y; }

        public float X { get; set; }

        public float Y { get; set; }

        public override string ToString()
        {
            return X.ToString(CultureInfo.InvariantCulture) + ", " + Y.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Reads and writes "x, y".</summary>
    public class PointFloatConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var parts = ((string)value).Split(',');
            return new PointFloat(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return destinationType == typeof(string) ? value.ToString() : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}

namespace DevExpress.XtraPrinting
{
    public enum ImageSizeMode { Normal, StretchImage, AutoSize, CenterImage, ZoomImage, Squeeze, Tile }

    public enum TextAlignment { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    [Flags]
    public enum BorderSide { None = 0, Left = 1, Top = 2, Right = 4, Bottom = 8, All = 15 }
}

namespace DevExpress.XtraReports.UI
{
    using DevExpress.Utils;

    /// <summary>
    /// A report element: a band, a control, a table row or cell. Positions and sizes are in report
    /// units; the name is the designer site's name once the element is sited.
    /// </summary>
    public class XRControl : Component
    {
        private string name;
        private Font font;
        private XRControlCollection controls;

        // Attributes and elements of a loaded layout that no property takes, written back unchanged.
        internal readonly List<XAttribute> ExtraAttributes = new List<XAttribute>();
        internal readonly List<XElement> ExtraElements = new List<XElement>();

        public XRControl()
        {
            Styles = new XRControlStyles(this);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Name
        {
            get { return Site != null ? Site.Name : name; }
            set
            {
                if (Site != null)
                    Site.Name = value;
                name = value;
            }
        }

        [Browsable(false)]
        public XRControl Parent { get; internal set; }

        [Browsable(false)]
        public XRControlCollection Controls
        {
            get { return controls ?? (controls = CreateControls()); }
        }

        internal virtual XRControlCollection CreateControls()
        {
            return new XRControlCollection(this);
        }

        /// <summary>The name of the element that holds the children in the layout XML.</summary>
        internal virtual string ControlsElementName { get { return "Controls"; } }

        [DefaultValue(typeof(PointFloat), "0, 0")]
        public PointFloat LocationFloat { get; set; }

        [DefaultValue(typeof(SizeF), "0, 0")]
        public SizeF SizeF { get; set; }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual float HeightF
        {
            get { return SizeF.Height; }
            set { SizeF = new SizeF(SizeF.Width, value); }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public float WidthF
        {
            get { return SizeF.Width; }
            set { SizeF = new SizeF(value, SizeF.Height); }
        }

        [DefaultValue(null)]
        public virtual string Text { get; set; }

        [DefaultValue(true)]
        public bool Visible { get; set; } = true;

        /// <summary>The dataset field or expression the control prints.</summary>
        [DefaultValue(null)]
        public string DataSetFieldName { get; set; }

        /// <summary>Unset, the font is the parent's, up to the default style's.</summary>
        [Browsable(false)]
        public Font Font
        {
            get { return font ?? Parent?.Font ?? XRControlStyle.Default.Font; }
            set { font = value; }
        }

        private bool ShouldSerializeFont() { return font != null; }

        [Browsable(false)]
        public Color ForeColor { get; set; } = Color.Empty;

        private bool ShouldSerializeForeColor() { return !ForeColor.IsEmpty; }

        [Browsable(false)]
        public Color BackColor { get; set; } = Color.Empty;

        private bool ShouldSerializeBackColor() { return !BackColor.IsEmpty; }

        [Browsable(false), DefaultValue(TextAlignment.TopLeft)]
        public TextAlignment TextAlignment { get; set; }

        [Browsable(false), DefaultValue(BorderSide.None)]
        public BorderSide Borders { get; set; }

        [Browsable(false)]
        public Color BorderColor { get; set; } = Color.Empty;

        private bool ShouldSerializeBorderColor() { return !BorderColor.IsEmpty; }

        [Browsable(false), DefaultValue(1f)]
        public float BorderWidth { get; set; } = 1f;

        // The appearance as the property grid shows it; the layout XML keeps the plain names.
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Font Font_ { get { return Font; } set { Font = value; } }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color ForeColor_ { get { return ForeColor; } set { ForeColor = value; } }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color BackColor_ { get { return BackColor; } set { BackColor = value; } }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TextAlignment TextAlignment_ { get { return TextAlignment; } set { TextAlignment = value; } }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BorderSide Borders_ { get { return Borders; } set { Borders = value; } }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color BorderColor_ { get { return BorderColor; } set { BorderColor = value; } }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public float BorderWidth_ { get { return BorderWidth; } set { BorderWidth = value; } }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public XRControlStyles Styles { get; private set; }

        /// <summary>The report this element belongs to, or null while it stands alone.</summary>
        [Browsable(false)]
        public XtraReport RootReport
        {
            get
            {
                XRControl c = this;
                while (c.Parent != null)
                    c = c.Parent;
                return c as XtraReport;
            }
        }

        /// <summary>Style names that pick a style of the report's style sheet.</summary>
        public class XRControlStyles
        {
            private readonly XRControl owner;
            private XRControlStyle evenStyle, oddStyle;

            internal XRControlStyles(XRControl owner) { this.owner = owner; }

            public XRControlStyle EvenStyle { get { return evenStyle; } set { evenStyle = Use(value); } }

            public XRControlStyle OddStyle { get { return oddStyle; } set { oddStyle = Use(value); } }

            // A style in use is kept in the report's style sheet, so that the layout holds it.
            private XRControlStyle Use(XRControlStyle style)
            {
                var sheet = owner.RootReport?.StyleSheet;
                if (style != null && sheet != null && !sheet.Contains(style))
                    sheet.Add(style);
                return style;
            }

            public override string ToString()
            {
                return string.Join(", ", new[] { evenStyle?.Name, oddStyle?.Name });
            }
        }
    }

    /// <summary>Child elements of a control; adding one sets its parent.</summary>
    public class XRControlCollection : Collection<XRControl>
    {
        private readonly XRControl owner;

        public XRControlCollection(XRControl owner) { this.owner = owner; }

        protected override void InsertItem(int index, XRControl item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }
    }

    public class BandCollection : XRControlCollection
    {
        public BandCollection(XRControl owner) : base(owner) { }
    }

    public class XRControlStyle
    {
        public static XRControlStyle Default { get; } = new XRControlStyle { Font = new Font("Arial", 7) };

        public string Name { get; set; }

        public Color BackColor { get; set; } = Color.Empty;

        public Font Font { get; set; }
    }

    public class XRControlStyleSheet : Collection<XRControlStyle>
    {
        public XRControlStyle this[string name]
        {
            get
            {
                foreach (var style in this)
                    if (style.Name == name)
                        return style;
                return null;
            }
        }
    }
}

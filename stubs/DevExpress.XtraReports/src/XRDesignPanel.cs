// Stand-in for the report designer library's design surface (XRDesignPanel, XRDesignMdiController and
// the designer host services), with the product's AlveZaInvalidateDesignSurface. A plain panel: it
// draws the bands and controls of its report and keeps the host services the designer code calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.UserDesigner
{
    public enum ReportState { None, Opened, Changed, Saved }

    public enum ReportCommand { Close }

    public class XRDesignPanel : Panel
    {
        private readonly DesignerHost host;

        public XRDesignPanel()
        {
            host = new DesignerHost(this);
            DoubleBuffered = true;
            AutoScroll = true;
            BackColor = SystemColors.AppWorkspace;
        }

        public XtraReport Report { get; private set; }

        public ReportState ReportState { get; set; }

        public event EventHandler ReportStateChanged;

        internal void OnReportChanged()
        {
            ReportState = ReportState.Changed;
            ReportStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Shows a report and sites its bands and controls in the panel's designer host.</summary>
        public void OpenReport(XtraReport report)
        {
            Report = report;
            host.Site(report);
            ReportState = ReportState.Opened;
            AlveZaInvalidateDesignSurface();
        }

        public new object GetService(Type serviceType)
        {
            return serviceType.IsInstanceOfType(host) ? host : null;
        }

        public void ExecCommand(ReportCommand command)
        {
            if (command == ReportCommand.Close)
                Dispose();
        }

        /// <summary>Redraws the design surface after a change made outside it.</summary>
        public void AlveZaInvalidateDesignSurface()
        {
            var size = Report == null ? Size.Empty : new Size(Px(Report.PageWidth) + 40, Px(MeasureBands(Report.Bands)) + 40);
            AutoScrollMinSize = size;
            Invalidate();
        }

        // Report units are tenths of a millimetre; the surface draws at 96 dots per inch.
        private static int Px(float units) { return (int)(units * 96f / 254f); }

        private static float MeasureBands(BandCollection bands)
        {
            float height = 0;
            foreach (Band band in bands)
                height += 40 + band.HeightF + (band is XtraReportBase ? MeasureBands(((XtraReportBase)band).Bands) : 0);
            return height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Report == null)
                return;
            var g = e.Graphics;
            g.TranslateTransform(AutoScrollPosition.X + 20, AutoScrollPosition.Y + 20);
            int width = Px(Report.PageWidth);
            g.FillRectangle(Brushes.White, 0, 0, width, Px(MeasureBands(Report.Bands)));
            PaintBands(g, Report.Bands, 0, 0, width);
        }

        private static float PaintBands(Graphics g, BandCollection bands, float y, int indent, int width)
        {
            using (var font = new Font(FontFamily.GenericSansSerif, 8f))
            {
                foreach (Band band in bands)
                {
                    var dataItem = band as AlveZaDataItemBand;
                    var caption = band.GetType().Name.Replace("AlveZa", "") + "  " + band.Name + (dataItem != null ? "  (" + dataItem.DataItemTable + ")" : "");
                    g.FillRectangle(dataItem != null ? Brushes.LightSteelBlue : Brushes.Gainsboro, indent, Px(y), width - indent, Px(40));
                    g.DrawString(caption, font, Brushes.Black, indent + 2, Px(y));
                    y += 40;
                    int top = Px(y);
                    g.DrawRectangle(Pens.Silver, indent, top, width - indent - 1, Px(band.HeightF));
                    foreach (XRControl control in band.Controls)
                        PaintControl(g, control, indent, top);
                    y += band.HeightF;
                    if (band is XtraReportBase)
                        y = PaintBands(g, ((XtraReportBase)band).Bands, y, indent + 12, width);
                }
            }
            return y;
        }

        private static void PaintControl(Graphics g, XRControl control, int left, int top)
        {
            var rect = new Rectangle(left + Px(control.LocationFloat.X), top + Px(control.LocationFloat.Y), Math.Max(1, Px(control.WidthF)), Math.Max(1, Px(control.HeightF)));
            if (!control.BackColor.IsEmpty)
                using (var brush = new SolidBrush(control.BackColor))
                    g.FillRectangle(brush, rect);
            g.DrawRectangle(Pens.SteelBlue, rect);
            var text = (control as AlveZaLabel)?.Caption ?? control.Text ?? control.DataSetFieldName;
            if (text != null)
                using (var brush = new SolidBrush(control.ForeColor.IsEmpty ? Color.Black : control.ForeColor))
                    g.DrawString(text, control.Font, brush, rect);
            if (control is XRTable)
            {
                // Rows stack from the table's top; cells share the row's width by weight.
                int y = rect.Top;
                foreach (XRControl row in control.Controls)
                {
                    double total = row.Controls.Cast<XRTableCell>().Sum(c => c.Weight);
                    double x = rect.Left;
                    foreach (XRTableCell cell in row.Controls)
                    {
                        int w = (int)(total > 0 ? rect.Width * cell.Weight / total : 0);
                        var cellRect = new Rectangle((int)x, y, w, Px(row.HeightF));
                        g.DrawRectangle(Pens.LightSteelBlue, cellRect);
                        if (cell.DataSetFieldName != null)
                            g.DrawString(cell.DataSetFieldName, cell.Font, Brushes.Black, cellRect);
                        x += w;
                    }
                    y += Px(row.HeightF);
                }
            }
        }
    }

    /// <summary>Holds the open design panels as tabs of its container; the selected tab is the active panel.</summary>
    public class XRDesignMdiController
    {
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

        public XRDesignMdiController(Control container)
        {
            container.Controls.Add(tabs);
        }

        public XRDesignPanel ActiveDesignPanel
        {
            get { return tabs.SelectedTab?.Controls.OfType<XRDesignPanel>().FirstOrDefault(); }
        }

        public XRDesignPanel OpenReport(XtraReport report)
        {
            var panel = new XRDesignPanel { Dock = DockStyle.Fill };
            var page = new TabPage(report.DisplayName ?? report.Name);
            page.Controls.Add(panel);
            panel.Disposed += (s, e) => { tabs.TabPages.Remove(page); page.Dispose(); };
            tabs.TabPages.Add(page);
            tabs.SelectedTab = page;
            panel.OpenReport(report);
            return panel;
        }
    }

    /// <summary>
    /// The designer services of one panel: component creation and naming, transactions and change
    /// notices. A change marks the panel's report as changed.
    /// </summary>
    internal sealed class DesignerHost : Container, IDesignerHost, IComponentChangeService
    {
        private readonly XRDesignPanel panel;

        public DesignerHost(XRDesignPanel panel) { this.panel = panel; }

        /// <summary>Sites the report and every element below it, keeping their names where free.</summary>
        public void Site(XRControl control)
        {
            var name = control.Name;
            Add(control, name != null && Components[name] == null ? name : NewName(control.GetType()));
            var children = control is XtraReportBase ? ((XtraReportBase)control).Bands.Concat(control.Controls) : control.Controls;
            foreach (var child in children.ToList())
                Site(child);
        }

        // "AlveZaTextBox" gives textBox1, "XRTableRow" tableRow1; a band keeps its whole type name
        // (alveZaBodyBand1), leaving "BodyBand1" free for the name the designer gives it.
        private string NewName(Type type)
        {
            var name = typeof(Band).IsAssignableFrom(type) ? type.Name : type.Name.StartsWith("AlveZa") ? type.Name.Substring(6) : type.Name.StartsWith("XR") ? type.Name.Substring(2) : type.Name;
            name = char.ToLowerInvariant(name[0]) + name.Substring(1);
            int i = 1;
            while (Components[name + i] != null)
                i++;
            return name + i;
        }

        public IContainer Container { get { return this; } }

        public bool InTransaction { get { return false; } }

        public bool Loading { get { return false; } }

        public IComponent RootComponent { get { return panel.Report; } }

        public string RootComponentClassName { get { return typeof(XtraReport).FullName; } }

        public string TransactionDescription { get { return null; } }

        public event EventHandler Activated { add { } remove { } }
        public event EventHandler Deactivated { add { } remove { } }
        public event EventHandler LoadComplete { add { } remove { } }
        public event DesignerTransactionCloseEventHandler TransactionClosed { add { } remove { } }
        public event DesignerTransactionCloseEventHandler TransactionClosing { add { } remove { } }
        public event EventHandler TransactionOpened { add { } remove { } }
        public event EventHandler TransactionOpening { add { } remove { } }
        public event ComponentEventHandler ComponentAdded;
        public event ComponentEventHandler ComponentAdding { add { } remove { } }
        public event ComponentChangedEventHandler ComponentChanged;
        public event ComponentChangingEventHandler ComponentChanging { add { } remove { } }
        public event ComponentEventHandler ComponentRemoved;
        public event ComponentEventHandler ComponentRemoving { add { } remove { } }
        public event ComponentRenameEventHandler ComponentRename { add { } remove { } }

        public void Activate() { }

        public IComponent CreateComponent(Type componentClass)
        {
            return CreateComponent(componentClass, NewName(componentClass));
        }

        public IComponent CreateComponent(Type componentClass, string name)
        {
            var component = (IComponent)Activator.CreateInstance(componentClass);
            Add(component, name);
            ComponentAdded?.Invoke(this, new ComponentEventArgs(component));
            return component;
        }

        public DesignerTransaction CreateTransaction() { return new HostTransaction(null); }

        public DesignerTransaction CreateTransaction(string description) { return new HostTransaction(description); }

        /// <summary>Takes the component out of its parent and out of the host.</summary>
        public void DestroyComponent(IComponent component)
        {
            var control = component as XRControl;
            if (control?.Parent != null)
            {
                var parent = control.Parent as XtraReportBase;
                if (parent != null && parent.Bands.Contains(control))
                    parent.Bands.Remove(control);
                else
                    control.Parent.Controls.Remove(control);
            }
            Unsite(component);
            ComponentRemoved?.Invoke(this, new ComponentEventArgs(component));
            panel.OnReportChanged();
        }

        private void Unsite(IComponent component)
        {
            Remove(component);
            var control = component as XRControl;
            if (control != null)
                foreach (var child in (control is XtraReportBase ? ((XtraReportBase)control).Bands.Concat(control.Controls) : control.Controls).ToList())
                    Unsite(child);
        }

        public IDesigner GetDesigner(IComponent component) { return null; }

        public Type GetType(string typeName) { return Type.GetType(typeName); }

        public void OnComponentChanged(object component, MemberDescriptor member, object oldValue, object newValue)
        {
            ComponentChanged?.Invoke(this, new ComponentChangedEventArgs(component, member, oldValue, newValue));
            panel.OnReportChanged();
        }

        public void OnComponentChanging(object component, MemberDescriptor member) { }

        public void AddService(Type serviceType, object serviceInstance) { }
        public void AddService(Type serviceType, object serviceInstance, bool promote) { }
        public void AddService(Type serviceType, ServiceCreatorCallback callback) { }
        public void AddService(Type serviceType, ServiceCreatorCallback callback, bool promote) { }
        public void RemoveService(Type serviceType) { }
        public void RemoveService(Type serviceType, bool promote) { }

        protected override object GetService(Type service)
        {
            return service.IsInstanceOfType(this) ? this : base.GetService(service);
        }

        object IServiceProvider.GetService(Type serviceType) { return GetService(serviceType); }

        private sealed class HostTransaction : DesignerTransaction
        {
            public HostTransaction(string description) : base(description ?? "") { }

            protected override void OnCancel() { }

            protected override void OnCommit() { }
        }
    }
}

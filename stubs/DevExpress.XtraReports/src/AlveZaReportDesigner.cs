// Stand-in for the report designer library's designer class as the product patched it
// (AlveZaReportDesigner: the field list and the refresh after a change of the dataset).
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.Design
{
    public static class AlveZaReportDesigner
    {
        /// <summary>The designer window's field list: the data items of the report and their fields.</summary>
        public static TreeView FieldList { get; set; }

        /// <summary>Fills the field list from the report of the designer host.</summary>
        public static void AlveZaUpdateReportView(IDesignerHost host)
        {
            var report = host.RootComponent as XtraReport;
            if (FieldList == null || report == null)
                return;
            FieldList.BeginUpdate();
            FieldList.Nodes.Clear();
            AddDataItems(FieldList.Nodes, report, report.Bands);
            foreach (XtraReport.AlveZaRecord record in report.Records)
                AddFields(FieldList.Nodes.Add(record.Name), report, record.No);
            FieldList.ExpandAll();
            FieldList.EndUpdate();
        }

        private static void AddDataItems(TreeNodeCollection nodes, XtraReport report, BandCollection bands)
        {
            foreach (var dataItem in bands.OfType<AlveZaDataItemBand>())
            {
                var node = nodes.Add(dataItem.Name);
                AddFields(node, report, dataItem.TableNo);
                AddDataItems(node.Nodes, report, dataItem.Bands);
            }
        }

        private static void AddFields(TreeNode node, XtraReport report, int tableNo)
        {
            var fields = report.GetNavFieldList(tableNo);
            if (fields != null)
                foreach (var field in fields)
                    node.Nodes.Add(field.FieldName);
        }
    }
}

namespace DevExpress.XtraReports.Properties
{
    /// <summary>The designer library's user settings; it keeps none of its own here.</summary>
    public sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());
    }
}

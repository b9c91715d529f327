using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using AlveZa.Designer.McpContracts;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Text.Json;

namespace Designer.Mcp
{
    internal sealed partial class DesignerMcpCommandDispatcher
    {
        /// <summary>
        /// Adds a section band (one of SectionTypes) at the end of a data item's bands, named after
        /// its type, e.g. "HeaderBand1". PrintOnEveryPage is set only when given, and only on a band
        /// type that has it.
        /// </summary>
        private DesignerCommandResponse AddSection(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            JsonElement p = request.Parameters;
            string sectionType = GetString(p, "sectionType");
            string dataItemName = GetString(p, "dataItemName");
            bool? printOnEveryPage = GetNullableBool(p, "printOnEveryPage");

            Type bandType;
            if (sectionType == null || !SectionTypes.TryGetValue(sectionType, out bandType))
                return DesignerCommandResponse.Error("InternalError", "Unknown sectionType: " + sectionType + ". Expected one of: " + string.Join(", ", SectionTypes.Keys));

            AlveZaDataItemBand dataItemBand = FindBand(panel.Report, dataItemName) as AlveZaDataItemBand;
            if (dataItemBand == null)
                return DesignerCommandResponse.Error("BandNotFound", "No data item band found with name: " + dataItemName);

            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            Band band;
            using (DesignerTransaction tr = host.CreateTransaction("Add section"))
            {
                band = (Band)host.CreateComponent(bandType);
                RenameComponent(host, band, bandType.Name.Substring("AlveZa".Length));

                PropertyDescriptor bandsProp = TypeDescriptor.GetProperties(dataItemBand)["Bands"];
                changeService.OnComponentChanging(dataItemBand, bandsProp);
                dataItemBand.Bands.Add(band);
                changeService.OnComponentChanged(dataItemBand, bandsProp, null, null);

                PropertyDescriptor printProp = TypeDescriptor.GetProperties(band)["PrintOnEveryPage"];
                if (printOnEveryPage.HasValue && printProp != null)
                {
                    changeService.OnComponentChanging(band, printProp);
                    printProp.SetValue(band, printOnEveryPage.Value);
                    changeService.OnComponentChanged(band, printProp, null, null);
                }

                tr.Commit();
            }

            panel.AlveZaInvalidateDesignSurface();
            PropertyDescriptor printed = TypeDescriptor.GetProperties(band)["PrintOnEveryPage"];
            return Ok(JsonSerializer.Serialize(new { name = band.Name, sectionType = bandType.Name, dataItemName = dataItemBand.Name, printOnEveryPage = (bool?)printed?.GetValue(band) }));
        }

        /// <summary>
        /// Removes a control, a band (a data item band with everything in it) or a record, found
        /// by name in that order.
        /// </summary>
        private DesignerCommandResponse RemoveControl(DesignerCommandRequest request)
        {
            XRDesignPanel panel = DesignerMcpBridge.Instance.ResolvePanel(request.TargetPanelId);
            if (panel == null || panel.Report == null)
                return DesignerCommandResponse.Error("NoActiveReport", "No report is open in the Designer.");

            string controlId = GetString(request.Parameters, "controlId");
            IDesignerHost host = (IDesignerHost)panel.GetService(typeof(IDesignerHost));
            IComponentChangeService changeService = (IComponentChangeService)panel.GetService(typeof(IComponentChangeService));
            if (host == null || changeService == null)
                return DesignerCommandResponse.Error("InternalError", "Designer host services are unavailable.");

            XRControl control = FindControlInReport(panel.Report, controlId) ?? FindBand(panel.Report, controlId);
            if (control != null)
            {
                XRControl parent = control.Parent;
                PropertyDescriptor collectionProp = TypeDescriptor.GetProperties(parent)[control is Band ? "Bands" : "Controls"];
                using (DesignerTransaction tr = host.CreateTransaction("Remove " + controlId))
                {
                    changeService.OnComponentChanging(parent, collectionProp);
                    host.DestroyComponent(control);
                    changeService.OnComponentChanged(parent, collectionProp, null, null);
                    tr.Commit();
                }
                // Removing a data item changes the dataset, as adding one does.
                if (control is AlveZaDataItemBand && !panel.Report.IsDatasetLocked)
                    panel.Report.DataSetChanged = true;
            }
            else
            {
                XtraReport.AlveZaRecord record = panel.Report.Records.FirstOrDefault(r => string.Equals(r.Name, controlId, StringComparison.OrdinalIgnoreCase));
                if (record == null)
                    return DesignerCommandResponse.Error("BandNotFound", "No control, band, or data item found with name: " + controlId);

                PropertyDescriptor recordsProp = TypeDescriptor.GetProperties(panel.Report)["Records"];
                changeService.OnComponentChanging(panel.Report, recordsProp);
                panel.Report.Records.Remove(record);
                changeService.OnComponentChanged(panel.Report, recordsProp, null, null);
                if (!panel.Report.IsDatasetLocked)
                    panel.Report.DataSetChanged = true;
            }

            if (control == null || control is AlveZaDataItemBand)
            {
                panel.Report.UpdateSchema();
                DevExpress.XtraReports.Design.AlveZaReportDesigner.AlveZaUpdateReportView(host);
            }
            panel.AlveZaInvalidateDesignSurface();
            return Ok(JsonSerializer.Serialize(new { removed = controlId, kind = control == null ? "dataItem" : control is Band ? "band" : "control" }));
        }
    }
}

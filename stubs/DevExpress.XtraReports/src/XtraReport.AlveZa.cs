// Stand-in for the members the product patched into the report designer library's report class:
// the NAV/BC object the layout belongs to, its tables and fields, its data item records, and how it
// was loaded and is to be saved.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AlveZa;

namespace DevExpress.XtraReports.UI
{
    public partial class XtraReport
    {
        public enum ReportSaveTypes { None, ObjectFile, ALFile, ExtensionApp, RdlFile, DocxFile, XlsxFile, Bin, JsonFile, Custom, Object, CloudPackage, Extension }

        public enum ReportLoadType { New, Gallery, ObjectFile, ALFile, CloudPackage, RdlFile, ConnectedCustom, ConnectedObject, ConnectedAl, DocxFile, XlsxFile, Extension, Bin }

        public enum UsageCategoryEnum { None, Lists, Tasks, ReportsAndAnalysis, Documents, History, Administration }

        public enum LayoutTypes { RDLC, Word, Excel }

        [DefaultValue(0)]
        public int ObjectNo { get; set; }

        [DefaultValue(null)]
        public string ObjectName { get; set; }

        [DefaultValue(null)]
        public string CaptionML { get; set; }

        [DefaultValue(null)]
        public string ReportsAlveZaVersion { get; set; }

        [DefaultValue(UsageCategoryEnum.None)]
        public UsageCategoryEnum UsageCategory { get; set; }

        [DefaultValue(LayoutTypes.RDLC)]
        public LayoutTypes LayoutType { get; set; }

        [DefaultValue(null)]
        public string ExtendPagesJson { get; set; }

        [DefaultValue(null)]
        public string ExtendTablesJson { get; set; }

        [DefaultValue(null)]
        public string CreateTablesJson { get; set; }

        /// <summary>Where the table definitions come from: a table export file or a web service URL.</summary>
        [DefaultValue(null)]
        public string TableDefinitions { get; set; }

        /// <summary>The data items that print no band of their own.</summary>
        [Browsable(false)]
        public List<AlveZaRecord> Records { get; } = new List<AlveZaRecord>();

        [Browsable(false)]
        public List<ExtensionComponent> Dependencies { get; } = new List<ExtensionComponent>();

        // The report's state in the designer; none of it is part of the layout.
        public TextObject TextObject;
        public FileInfo FileInfo;
        public ReportSaveTypes LastSaveType;
        public ReportLoadType LoadType;
        public BCHelper.BCPackage BCPackage;
        public AlveZa.Utils.NavCompatibility NavCompatibility;
        public TableUtils.FieldTable NavTable;
        public DesignerCommunicator Communicator;
        public bool ReportsAlveZaVersionChanged, MultiObjectFile, DataSetChanged, IsDatasetLocked, IsCustomLayout, IsDisconnectedCustomLayout, ConnectedMode, DeveloperMode;
        public int OriginalObjectNo;
        public string[] OverwriteFiles, MissingFonts;
        public string KeepAbandonedLayoutFile, ClientPath, ServerName, Database, SessionId;
        public string OriginalTextDefinition, OriginalBinDefinition, OriginalRdlDefinition;
        public byte[] Xlsx;

        public bool IsAl { get { return TextObject != null && TextObject.IsAl; } }

        /// <summary>The tables of the report's table definitions, or null without them.</summary>
        public List<TableUtils.NavTable> GetNavTableList()
        {
            UpdateSchema();
            return NavTable?.GetTables();
        }

        /// <summary>The fields of a table, or null for a table the definitions lack.</summary>
        public List<TableUtils.NavField> GetNavFieldList(int tableNo)
        {
            UpdateSchema();
            return NavTable?.GetTables().FirstOrDefault(t => t.TableNo == tableNo)?.Fields;
        }

        /// <summary>Loads the table definitions when they are named and not yet loaded.</summary>
        public void UpdateSchema()
        {
            if (NavTable == null && !string.IsNullOrEmpty(TableDefinitions))
                TableUtils.SetAndTestFieldWebServiceUrls(TableDefinitions, out NavTable);
        }

        /// <summary>The highest data item id in the report.</summary>
        public int AlveZaGetMaxId()
        {
            return MaxId(Bands);
        }

        private static int MaxId(BandCollection bands)
        {
            return bands.OfType<AlveZaDataItemBand>().Select(b => Math.Max(b.Id, MaxId(b.Bands))).DefaultIfEmpty(0).Max();
        }

        public List<Extension> GetDependencies()
        {
            return Dependencies.Select(d => d.Extension).ToList();
        }

        /// <summary>
        /// The file kinds this report can be saved as: text objects without AL, AL and apps with
        /// it, Word and Excel layouts for Business Central, a debug file when it came from one.
        /// </summary>
        public List<ReportSaveTypes> GetValidSaveTypes(string tableDefinitions)
        {
            var types = new List<ReportSaveTypes> { ReportSaveTypes.RdlFile };
            if (TextObject != null)
                types.AddRange(IsAl ? new[] { ReportSaveTypes.ALFile, ReportSaveTypes.ExtensionApp } : new[] { ReportSaveTypes.ObjectFile });
            if (NavCompatibility == AlveZa.Utils.NavCompatibility.BCCloud || NavCompatibility == AlveZa.Utils.NavCompatibility.BCOnPrem)
                types.AddRange(new[] { ReportSaveTypes.DocxFile, ReportSaveTypes.XlsxFile });
            if (OriginalBinDefinition != null)
                types.Add(ReportSaveTypes.Bin);
            return types;
        }

        /// <summary>A data item that is read for its fields but prints no band.</summary>
        public class AlveZaRecord
        {
            private readonly XtraReport report;

            public AlveZaRecord(XtraReport report) { this.report = report; }

            public string Name { get; set; }

            /// <summary>The table's name.</summary>
            public string Table { get; set; }

            [DefaultValue(null)]
            public string DataItemLink { get; set; }

            /// <summary>The name of the data item the link refers to.</summary>
            [DefaultValue(null)]
            public string DataItemLinkReference { get; set; }

            [DefaultValue(null)]
            public string CalcFields { get; set; }

            /// <summary>The table's number, from the report's table definitions.</summary>
            [Browsable(false)]
            public int No
            {
                get { return report.GetNavTableList()?.FirstOrDefault(t => string.Equals(t.TableName, Table, StringComparison.OrdinalIgnoreCase))?.TableNo ?? 0; }
            }
        }

        /// <summary>An extension the report's own extension depends on.</summary>
        public class ExtensionComponent
        {
            public ExtensionComponent(Extension extension) { Extension = extension; }

            public Extension Extension { get; }
        }
    }
}

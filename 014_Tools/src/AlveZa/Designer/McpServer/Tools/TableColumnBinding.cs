using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using AlveZa.Designer.McpServer.DesignerConnection;

namespace AlveZa.Designer.McpServer.Tools
{
    /// <summary>
    /// One column in add_table's columnBindings. For a HEADER row set caption=true and target a
    /// plain string Text cell; for a BODY/data row set caption=false and
    /// bind each column to a dataItemName+fieldName. An empty
    /// dataItemName+fieldName pair with caption=false leaves that column unbound/empty - use for a
    /// body-only column with no corresponding header caption, or vice versa.
    /// fieldGroup=true requests the combined AlveZa 'field group' binding instead of a plain
    /// field (see list_field_groups) - the same as manually setting a cell's DataSetFieldName to
    /// '&lt;DataItemName&gt;.FieldGroups.&lt;externalName&gt;'; mutually exclusive with caption=true
    /// (ignored when caption=true - bind a header cell the normal way instead).
    /// </summary>
    public class TableColumnBinding
    {
        /// <summary>
        /// Empty or omitted together with FieldName means the column is left unbound, so a null
        /// here is a normal input, not an error.
        /// </summary>
        [Description("The data item the field belongs to (see list_bands). Omit for an unbound/empty column.")]
        public string DataItemName { get; set; }

        /// <summary>
        /// When FieldGroup is true this value is used as the externalName in the FieldGroups path,
        /// so it must match what list_field_groups returns rather than the table's plain field
        /// name.
        /// </summary>
        [Description("The field name (see list_table_fields). Omit for an unbound/empty column. If fieldGroup is true, this must be a field returned by list_field_groups instead (e.g. 'Address', 'Bill_toAddress').")]
        public string FieldName { get; set; }

        /// <summary>
        /// Caption and FieldGroup interact: FieldGroup wins and Caption is treated as false, so a
        /// header row for a field-group column needs FieldGroup left false.
        /// </summary>
        [Description("If true, this column shows the field's real, localized CAPTION (bold) instead of its value - use for a header row; false for a body/data row. Ignored (treated as false) when fieldGroup is true - bind a header cell for a field-group column the normal way instead (fieldGroup=false, caption=true), since the real field's own caption (e.g. 'Address') is the right column header.")]
        public bool Caption { get; set; }

        /// <summary>
        /// Defaults to false, so existing callers that never pass it keep plain field bindings.
        /// </summary>
        [Description("If true, binds this column to the combined AlveZa 'field group' block (see list_field_groups) instead of the plain field - the same as manually setting a cell's DataSetFieldName to '<DataItemName>.FieldGroups.<FieldName>'. Use for an address-style column that should render the full formatted multi-line block. Defaults to false (a plain field).")]
        public bool FieldGroup { get; set; }
    }
}

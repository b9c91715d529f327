/*
 * Exposes three table-metadata queries as MCP tools. Each method sends a fixed command name and
 * its arguments to the Designer through the DesignerPipeClient, then returns the reply's raw text
 * unchanged. No state is kept here, and the methods depend neither on each other nor on the order
 * of calls. The attributes from the ModelContextProtocol library register the class and name each
 * tool. The System.ComponentModel descriptions become the text a client sees for each tool and
 * argument.
 */
using System.ComponentModel;
using AlveZa.Designer.McpServer.DesignerConnection;
using ModelContextProtocol.Server;

namespace AlveZa.Designer.McpServer.Tools;

[McpServerToolType]
public static class DataTools
{
    [McpServerTool(Name = "list_tables"), Description("Lists all tables available for building the report, read live through the report's Business Central connection.")]
    public static async Task<string> ListTables(DesignerPipeClient client)
    {
        // The command takes no arguments, so the payload is an empty anonymous object.
        var r = await client.SendAsync("ListTables", new { });
        return r.GetRawText();
    }

    [McpServerTool(Name = "list_table_fields"), Description("Lists the fields of a table (by table number or name), read live through the report's Business Central connection - works for any table, not just ones already used in the report. Each field includes fieldClass (Normal/FlowField/FlowFilter - FlowFields are calculated, not stored, so filter/sort with care), relationTableNo/relationTableName/relationFieldNo (the real BC field relation, when Normal and set - use this to figure out a child table's join field before calling add_nested_data_item with an explicit dataItemLink, e.g. a Sales Line's 'Sell-to Customer No.' relating to Customer), optionString (the enum member list for Option fields, in declaration order matching their integer value), and decimalPlaces. Pair with recommend_fields to prioritize which of a table's many fields are actually worth adding.")]
    public static async Task<string> ListTableFields(
        DesignerPipeClient client,
        [Description("The table number, e.g. 18 for Customer.")] int? tableNo = null,
        [Description("The table name, e.g. 'Customer'. Used if tableNo is not given.")] string? tableName = null)
    {
        // Both identifiers are sent as given, nulls included. Both parameters default to null and
        // nothing here checks that at least one is set, so a call with neither still reaches the
        // Designer.
        var r = await client.SendAsync("ListTableFields", new { tableNo, tableName });
        return r.GetRawText();
    }

    [McpServerTool(Name = "list_field_groups"), Description("Lists a table's 'field groups' - AlveZa's naming convention (not the real AL fieldgroups{} table construct) for fields whose name ends in 'Address' (Address, BillToAddress, Ship_toAddress, etc). Bind one as a single combined name/address/city/country block by setting a text box's DataSetFieldName (via set_property) to '<DataItemName>.FieldGroups.<externalName>' instead of binding the plain field.")]
    public static async Task<string> ListFieldGroups(
        DesignerPipeClient client,
        [Description("The table number, e.g. 18 for Customer.")] int? tableNo = null,
        [Description("The table name, e.g. 'Customer'. Used if tableNo is not given.")] string? tableName = null)
    {
        // This uses the same argument shape as ListTableFields and likewise has no check that
        // tableNo or tableName is supplied.
        var r = await client.SendAsync("ListFieldGroups", new { tableNo, tableName });
        return r.GetRawText();
    }
}

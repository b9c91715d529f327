/*
 * Exposes report-layout editing commands as MCP tools. Each static method takes the tool caller's
 * arguments, packs them into an anonymous object under a fixed command name, awaits
 * DesignerPipeClient.SendAsync, and returns the response's raw JSON text as the tool result. The
 * methods share no state, and the pipe client is their only common dependency. Nothing here checks
 * names, ranges or mutually exclusive arguments, so the rules stated in the descriptions are left
 * to the Designer. The descriptions assume an order of calls: bind or create a root data item, add
 * sections to it, then add controls to those bands by name.
 */
using System.ComponentModel;
using System.Text.Json;
using AlveZa.Designer.McpServer.DesignerConnection;
using ModelContextProtocol.Server;

namespace AlveZa.Designer.McpServer.Tools;

/// <summary>
/// MCP tools that mutate the report layout itself - adding/removing bands, controls
/// (labels, text boxes, ...), and data items. Each one forwards its request to the Designer
/// through the pipe client and returns the Designer's raw JSON response.
/// </summary>
[McpServerToolType]
public static class ControlTools
{
    /// <summary>
    /// The Name string is the tool name MCP clients call, and the Description text is what a
    /// calling model reads to decide when to use the tool. The per-parameter Description attributes
    /// below become the argument help. Renaming a tool changes its public contract, and a client
    /// that still uses the old name stops working.
    /// </summary>
    [McpServerTool(Name = "add_data_item"), Description(
        "Adds a single-value LOOKUP under an existing data item - e.g. a customer's one salesperson. " +
        "This is band-free (no repeating visual section of its own); use add_field_caption_label/add_text_box against it directly, placed in the PARENT's own bands. " +
        "For a repeating CHILD LIST instead (e.g. a customer's many posted invoices), use add_nested_data_item, which gets its own Body/Header bands. " +
        "IMPORTANT: always pass dataItemLink to join it to the parent (e.g. \"Code=FIELD(Salesperson Code)\" to link a Salesperson/Purchaser child to a Customer parent's 'Salesperson Code' field) - check list_table_fields on both tables to find the matching key/foreign-key fields first. " +
        "Leaving it blank produces every child row for every parent row (a cross join), which is rarely what's wanted.")]
    public static async Task<string> AddDataItem(DesignerPipeClient client,
        [Description("The parent data item's name to nest the new data item under (see list_bands).")] string parentDataItemName,
        [Description("The table number to bind, e.g. 18 for Customer.")] int? tableNo = null,
        [Description("The table name, e.g. 'Customer'. Used if tableNo is not given.")] string? tableName = null,
        [Description("The join expression linking this data item's key field(s) to the parent's field(s), e.g. \"Code=FIELD(Salesperson Code)\" - field names with spaces/periods are auto-quoted, no need to add quotes yourself. Leave blank only if every combination of parent/child rows is actually wanted.")] string? dataItemLink = null)
    {
        // The command string must match the name the Designer dispatches on, and a misspelling
        // shows up only at run time. All four arguments are forwarded, including nulls. An omitted
        // dataItemLink therefore reaches the Designer unchecked, which by the description produces
        // a cross join rather than an error.
        var response = await client.SendAsync("AddDataItem", new
        {
            parentDataItemName,
            tableNo,
            tableName,
            dataItemLink,
        });
        // GetRawText returns the element's JSON text as received, so the tool result has whatever
        // shape the Designer produced. This method neither inspects nor reshapes it.
        return response.GetRawText();
    }

    /// <summary>
    /// Unlike add_data_item, this tool names its target by bandId, not by a parent. It shares the
    /// pair of optional table arguments, so a call that gives neither tableNo nor tableName still
    /// reaches the Designer and can only be refused there.
    /// </summary>
    [McpServerTool(Name = "set_data_item_table"), Description(
        "Rebinds an EXISTING data item band (e.g. the report's top-level data item, initially bound to a placeholder 'Integer' pseudo-table) to a real table - " +
        "this is how MOST brand-new reports get their main table, since there is no separate 'create report' tool. " +
        "Only works on band-based data items (see list_bands types ending in *Band); Records entries can't be rebound this way. " +
        "If list_bands shows no data item band at all (a genuinely empty report), use add_root_data_item instead.")]
    public static async Task<string> SetDataItemTable(DesignerPipeClient client,
        [Description("The data item band's name to rebind (see list_bands).")] string bandId,
        [Description("The table number to bind, e.g. 18 for Customer.")] int? tableNo = null,
        [Description("The table name, e.g. 'Customer'. Used if tableNo is not given.")] string? tableName = null)
    {
        // The restriction to band-based data items is not checked here. A Records entry name is
        // sent just like a band name, and the Designer's response carries the outcome.
        var response = await client.SendAsync("SetDataItemTable", new
        {
            bandId,
            tableNo,
            tableName,
        });
        // The raw JSON is passed straight through, so any failure the Designer reports reaches the
        // caller as text instead of being turned into an exception here.
        return response.GetRawText();
    }

    /// <summary>
    /// There is no parent or link argument, because the new data item sits at the top of the
    /// report's data item tree. The rule "fails if a root data item already exists" is enforced by
    /// the Designer, so a second call is refused there, not in this method.
    /// </summary>
    [McpServerTool(Name = "add_root_data_item"), Description(
        "Creates the report's top-level data item band bound to a table, for a genuinely empty report that has no data item band at all yet (see list_bands - if it shows no *Band data item, use this; if it shows one, e.g. a placeholder 'Integer' table, use set_data_item_table to rebind it instead). Fails if a root data item already exists.")]
    public static async Task<string> AddRootDataItem(DesignerPipeClient client,
        [Description("The table number to bind, e.g. 18 for Customer.")] int? tableNo = null,
        [Description("The table name, e.g. 'Customer'. Used if tableNo is not given.")] string? tableName = null)
    {
        // Only the two table identifiers are sent. When both are null, the Designer receives an
        // object with no usable table.
        var response = await client.SendAsync("AddRootDataItem", new
        {
            tableNo,
            tableName,
        });
        // The caller gets the Designer's JSON unchanged.
        return response.GetRawText();
    }

    /// <summary>
    /// This tool takes the same arguments as add_data_item but sends a different command, so the
    /// two tools differ only in what the Designer builds. Here a blank dataItemLink is documented
    /// as triggering auto-resolution from table relations rather than a cross join.
    /// </summary>
    [McpServerTool(Name = "add_nested_data_item"), Description(
        "Adds a repeating CHILD LIST data item under an existing data item - e.g. each customer's own posted invoices. Unlike add_data_item (a band-free single-value lookup), this is a real AlveZaDataItemBand nested in the parent's Bands, and needs its own add_section (Body, and usually Header) calls before you can add controls to it. " +
        "Leave dataItemLink blank to let the join auto-resolve from the tables' own relations (as add_root_data_item's Customer→Salesperson example does); pass it explicitly (e.g. \"Sell-to Customer No.=FIELD(No.)\") if auto-resolve picks the wrong field or the relation doesn't exist.")]
    public static async Task<string> AddNestedDataItem(DesignerPipeClient client,
        [Description("The parent data item's name to nest the new repeating data item under (see list_bands).")] string parentDataItemName,
        [Description("The table number to bind, e.g. 112 for Sales Invoice Header.")] int? tableNo = null,
        [Description("The table name. Used if tableNo is not given.")] string? tableName = null,
        [Description("The join expression linking this data item's key field(s) to the parent's field(s), e.g. \"Document No.=FIELD(No.)\" - field names with spaces/periods are auto-quoted, no need to add quotes yourself. Leave blank to auto-resolve from the tables' own relations first.")] string? dataItemLink = null)
    {
        // The argument object is built the same way as for AddDataItem, and only the command name
        // differs. Keep both in step if arguments are added.
        var response = await client.SendAsync("AddNestedDataItem", new
        {
            parentDataItemName,
            tableNo,
            tableName,
            dataItemLink,
        });
        // The response may include the new band's name, which later add_section calls need. It is
        // returned without being extracted here.
        return response.GetRawText();
    }

    /// <summary>
    /// x and y default to 0 (the origin), while width and height default to null so the Designer
    /// can measure the text itself. Units are tenths of a millimetre. For example, x=150 and y=50
    /// place the label 15 mm across and 5 mm down.
    /// </summary>
    [McpServerTool(Name = "add_label"), Description(
        "Adds a Label control (a fixed literal caption, not data-bound) to a band on the report canvas. Prefer add_field_caption_label instead for a column header over a data field, since a literal caption won't be localized.")]
    public static async Task<string> AddLabel(DesignerPipeClient client,
        [Description("The band's name to add the control to (see list_bands).")] string bandId,
        [Description("The literal text to display.")] string text,
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Width in tenths of a millimeter. Omit to auto-size to the text and font.")] float? width = null,
        [Description("Height in tenths of a millimeter. Omit to auto-size to the font.")] float? height = null)
    {
        // Position and size are sent as nested objects, giving the wire shape {position:{x,y},
        // size:{width,height}}. Every control command below reuses this shape, so it must not
        // change in one method only.
        var response = await client.SendAsync("AddLabel", new { bandId, text, position = new { x, y }, size = new { width, height } });
        // The new control's name comes back inside this JSON. Later set_property,
        // set_property_on_controls and remove_control calls identify the control by that name.
        return response.GetRawText();
    }

    /// <summary>
    /// Data-bound controls name their source with two separate strings, dataItemName and fieldName,
    /// rather than a combined path. Both are required parameters, but neither is checked against
    /// the report's data items here.
    /// </summary>
    [McpServerTool(Name = "add_text_box"), Description(
        "Adds a Text Box control bound to a data field's value from a data item to a band on the report canvas - use this for the data ROW, and add_field_caption_label for its column HEADER.")]
    public static async Task<string> AddTextBox(DesignerPipeClient client,
        [Description("The band's name to add the control to (see list_bands).")] string bandId,
        [Description("The data item the field belongs to (see list_bands).")] string dataItemName,
        [Description("The field name, e.g. 'Name' (see list_table_fields).")] string fieldName,
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Width in tenths of a millimeter. Omit to auto-size to a typical value and the font.")] float? width = null,
        [Description("Height in tenths of a millimeter. Omit to auto-size to the font.")] float? height = null)
    {
        // Width and height stay nullable, so an omitted size reaches the Designer as null and it
        // chooses the auto-size described for this tool.
        var response = await client.SendAsync("AddTextBox", new { bandId, dataItemName, fieldName, position = new { x, y }, size = new { width, height } });
        // The Designer's JSON is returned unchanged.
        return response.GetRawText();
    }

    /// <summary>
    /// This tool takes the same field reference as add_text_box but sends a separate command. The
    /// Designer, not this method, makes the result a caption binding instead of a value binding.
    /// </summary>
    [McpServerTool(Name = "add_field_caption_label"), Description(
        "Adds a Text Box bound to a data field's CAPTION (e.g. the column header for a field) rather than a literal string - this resolves to the field's real, correctly-localized label at print time (via a FieldCaptions source expression) instead of a hardcoded English guess. Use this for header rows above add_text_box columns. Bold by default to visually distinguish headers from data rows.")]
    public static async Task<string> AddFieldCaptionLabel(DesignerPipeClient client,
        [Description("The band's name to add the control to (see list_bands) - typically a Header band.")] string bandId,
        [Description("The data item the field belongs to (see list_bands).")] string dataItemName,
        [Description("The field name, e.g. 'Name' (see list_table_fields).")] string fieldName,
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Width in tenths of a millimeter. Omit to auto-size to the field name and font.")] float? width = null,
        [Description("Height in tenths of a millimeter. Omit to auto-size to the font.")] float? height = null,
        [Description("Whether the header text is bold. Defaults to true.")] bool bold = true)
    {
        // bold is sent even when the caller leaves it out, so an omitted argument arrives as true.
        // Only an explicit false produces a non-bold header without a later Font_ change.
        var response = await client.SendAsync("AddFieldCaptionLabel", new { bandId, dataItemName, fieldName, position = new { x, y }, size = new { width, height }, bold });
        // The raw response is passed through.
        return response.GetRawText();
    }

    /// <summary>
    /// Unlike labels and text boxes, width and height here are non-nullable with defaults of 200.
    /// An omitted size therefore always arrives as a 20 mm by 20 mm box, never as null for the
    /// Designer to measure.
    /// </summary>
    [McpServerTool(Name = "add_picture_box"), Description(
        "Adds a Picture Box control bound to a data field's value (e.g. an item picture, contact photo, or company logo field) to a band on the report canvas. Use add_image instead for a static image from a literal file path.")]
    public static async Task<string> AddPictureBox(DesignerPipeClient client,
        [Description("The band's name to add the control to (see list_bands).")] string bandId,
        [Description("The data item the field belongs to (see list_bands).")] string dataItemName,
        [Description("The field name holding the picture, e.g. 'Picture' or 'Logo' (see list_table_fields).")] string fieldName,
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Width in tenths of a millimeter.")] float width = 200,
        [Description("Height in tenths of a millimeter.")] float height = 200)
    {
        // The field reference is sent exactly as given. Whether the field actually holds picture
        // data is not checked by this method.
        var response = await client.SendAsync("AddPictureBox", new { bandId, dataItemName, fieldName, position = new { x, y }, size = new { width, height } });
        // The Designer's response text is returned as is.
        return response.GetRawText();
    }

    /// <summary>
    /// This server never opens or checks the file. Only the path string crosses the pipe, so the
    /// path must make sense on the Designer's side.
    /// </summary>
    [McpServerTool(Name = "add_image"), Description(
        "Adds an Image control - a static image from a literal file path, not data-bound - to a band on the report canvas. Use add_picture_box instead for an image bound to a data field.")]
    public static async Task<string> AddImage(DesignerPipeClient client,
        [Description("The band's name to add the control to (see list_bands).")] string bandId,
        [Description("The image file path.")] string filePath,
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Width in tenths of a millimeter.")] float width = 200,
        [Description("Height in tenths of a millimeter.")] float height = 200)
    {
        // The request has the same shape as AddPictureBox, with filePath replacing the field
        // reference. The size defaults of 200 by 200 are likewise fixed numbers rather than nulls.
        var response = await client.SendAsync("AddImage", new { bandId, filePath, position = new { x, y }, size = new { width, height } });
        // The raw JSON reply is returned.
        return response.GetRawText();
    }

    /// <summary>
    /// shapeType is a plain string, not an enum, so a misspelled value is forwarded unchanged and
    /// only the Designer can reject it. The default size of 200 by 100 gives a 20 mm by 10 mm
    /// rectangle.
    /// </summary>
    [McpServerTool(Name = "add_shape"), Description(
        "Adds a Shape control (rectangle, line, oval, or triangle) to a band on the report canvas - purely visual, not data-bound.")]
    public static async Task<string> AddShape(DesignerPipeClient client,
        [Description("The band's name to add the control to (see list_bands).")] string bandId,
        [Description("One of: Rectangle, RoundedRectangle, Oval, Triangle, NW_Line, NE_Line, VertLine, HorzLine. Defaults to Rectangle.")] string shapeType = "Rectangle",
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Width in tenths of a millimeter.")] float width = 200,
        [Description("Height in tenths of a millimeter.")] float height = 100)
    {
        // All five values are always sent, because every parameter here has a non-null default
        // except bandId.
        var response = await client.SendAsync("AddShape", new { bandId, shapeType, position = new { x, y }, size = new { width, height } });
        // The Designer's response passes through untouched.
        return response.GetRawText();
    }

    /// <summary>
    /// fieldName is meant to be one of the special names in the description, but it is a free
    /// string. Any other value is forwarded and left to the Designer to refuse.
    /// </summary>
    [McpServerTool(Name = "add_report_field"), Description(
        "Adds a text box bound to a CurrReport special value (page number, date, company name, etc) - the fixed pseudo data item shown in the Designer's own field list under CurrReport, not a live NAV/BC table. Typically placed in a Header/Footer band with PrintOnEveryPage set (via set_property) so it shows on every printed page.")]
    public static async Task<string> AddReportField(DesignerPipeClient client,
        [Description("The band's name to add the control to (see list_bands).")] string bandId,
        [Description("One of: PageNo, PageCaption, UserId, CompanyName, Today, Time, ShowOutput, Name, No, Caption, CopyCaption, Page (a combined 'caption N / total' string), Language.")] string fieldName,
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Width in tenths of a millimeter; auto-measured from the field name if omitted.")] float? width = null,
        [Description("Height in tenths of a millimeter; auto-measured from the font if omitted.")] float? height = null)
    {
        // Width and height stay nullable so the Designer can measure them when omitted, in the
        // same way as for labels.
        var response = await client.SendAsync("AddReportField", new { bandId, fieldName, position = new { x, y }, size = new { width, height } });
        // The JSON reply is returned as received.
        return response.GetRawText();
    }

    /// <summary>
    /// The data-bound mode (dataItemName plus fieldName) and the literal mode (text) share one
    /// request. For example, text set to a URL with both field arguments null selects the literal
    /// mode. Nothing here stops a caller from passing both modes or neither.
    /// </summary>
    [McpServerTool(Name = "add_barcode"), Description(
        "Adds a barcode to a band on the report canvas, either bound to a data field's value (pass dataItemName + fieldName) or a fixed literal value (pass text, e.g. a URL for a QR code). Defaults to Code128; other symbologies (QRCode, EAN13, UPCA, PDF417, DataMatrix, etc.) are also supported.")]
    public static async Task<string> AddBarcode(DesignerPipeClient client,
        [Description("The band's name to add the control to (see list_bands).")] string bandId,
        [Description("The data item the field belongs to (see list_bands). Omit if using text instead.")] string? dataItemName = null,
        [Description("The field name to encode, e.g. 'No.' (see list_table_fields). Omit if using text instead.")] string? fieldName = null,
        [Description("A fixed literal value to encode (e.g. a URL for a QR code), instead of binding to a data field.")] string? text = null,
        [Description("The barcode symbology, e.g. 'Code128', 'QRCode', 'EAN13'. Defaults to Code128.")] string symbology = "Code128",
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Width in tenths of a millimeter.")] float width = 300,
        [Description("Height in tenths of a millimeter.")] float height = 100)
    {
        // symbology defaults to the string "Code128" and is not checked here. The default size of
        // 300 by 100 gives a 30 mm by 10 mm barcode.
        var response = await client.SendAsync("AddBarcode", new { bandId, dataItemName, fieldName, text, symbology, position = new { x, y }, size = new { width, height } });
        // The raw response is returned.
        return response.GetRawText();
    }

    /// <summary>
    /// columnBindings is projected to anonymous objects carrying only DataItemName, FieldName,
    /// Caption and FieldGroup, so any other member of TableColumnBinding is not sent. A null list
    /// stays null, which gives the Designer's unbound grid. rows and columns are always sent, even
    /// though the description says the Designer ignores them when bindings are present.
    /// </summary>
    [McpServerTool(Name = "add_table"), Description(
        "Adds a Table control to a band on the report canvas. When building a LIST report, use this for the header row (columnBindings with caption=true) and the body row (columnBindings with caption=false) instead of separately-positioned add_field_caption_label/add_text_box controls - one add_table call per row, each with one bound column per field. For document-style reports, or a free-standing table within a list, omit columnBindings for a plain unbound grid. The response's rowNames/cellNames give every generated row/cell's name (row-major - cellNames[r][c]), e.g. to set_property an unbound column's DataSetFieldName afterward, so a follow-up describe_layout/list_bands call usually isn't needed just to find them.")]
    public static async Task<string> AddTable(DesignerPipeClient client,
        [Description("The band's name to add the table to (see list_bands).")] string bandId,
        [Description("Number of rows. Ignored (treated as 1) if columnBindings is given, since a list's header/body row is a single table row that reprints once per record via the containing band.")] int rows = 1,
        [Description("Number of columns. Ignored if columnBindings is given - its length determines the column count.")] int columns = 1,
        [Description("One entry per column, left to right. Provide this to bind each column to a field (its value, or its caption for a bold header row) instead of creating a plain empty grid.")] List<TableColumnBinding>? columnBindings = null,
        [Description("X position in tenths of a millimeter.")] float x = 0,
        [Description("Y position in tenths of a millimeter.")] float y = 0,
        [Description("Total width in tenths of a millimeter. Omit (recommended for a list report's header/body row) to default to the full printable page width, so a header table and body table line up - only pass this for a free-standing/narrower table.")] float? width = null,
        [Description("Total height in tenths of a millimeter. Omit to auto-size to the font and row count.")] float? height = null)
    {
        // The anonymous object's member names, camelCased by DesignerPipeClient, become the JSON
        // keys the Designer receives for this command. Renaming a parameter or property here
        // renames the wire field, and the Designer then no longer finds it.
        var response = await client.SendAsync("AddTable", new
        {
            bandId,
            rows,
            columns,
            columnBindings = columnBindings?.Select(b => new { b.DataItemName, b.FieldName, b.Caption, b.FieldGroup }),
            position = new { x, y },
            size = new { width, height },
        });
        // rowNames and cellNames, which later styling calls rely on, arrive inside this raw JSON
        // and are not unpacked here.
        return response.GetRawText();
    }

    /// <summary>
    /// A section is attached to a data item by dataItemName, not to a band. printOnEveryPage is
    /// nullable, which gives three states: null leaves the Designer's default in place (which the
    /// description says is true for TransHeader/TransFooter), while true or false sets the value
    /// explicitly.
    /// </summary>
    [McpServerTool(Name = "add_section"), Description(
        "Adds a new section band (Body, Header, Footer, GroupHeader, GroupFooter, TransHeader, or TransFooter) nested under a data item. Bands cannot exist outside a data item in this report model - dataItemName is required. " +
        "Body is the repeating row/detail band - it's what makes a data item actually print once per record. Header/Footer print once at the data item's own start/end by default (this is how to add a one-time report caption/title or a document total); pass printOnEveryPage (or set_property PrintOnEveryPage later) to also repeat them on every physical page while that data item's records span multiple pages - the usual choice for a page header/footer holding a logo, company name, page number, or date. " +
        "GroupHeader/GroupFooter only fire when the data item has grouping fields configured (set_property 'GroupTotalFields' to a comma-separated list of field names that are part of the data item's current sort key) - printing once per group-value change; with NO grouping fields configured they never print at all (use Header/Footer instead for one-time content, not GroupHeader/GroupFooter). " +
        "TransHeader/TransFooter are unrelated to grouping - they only fire on a physical page break in the middle of a data item's own records, to carry running totals across the break (TransFooter at the bottom of the outgoing page, TransHeader at the top of the new page); they default PrintOnEveryPage=true.")]
    public static async Task<string> AddSection(DesignerPipeClient client,
        [Description("One of: Body, Header, Footer, GroupHeader, GroupFooter, TransHeader, TransFooter.")] string sectionType,
        [Description("The data item to attach the section to (see list_bands / add_root_data_item). Required - bands must be nested under a data item.")] string dataItemName,
        [Description("If given, sets the new band's PrintOnEveryPage right away (only meaningful for Header/Footer - silently ignored for a band type that has no such property, e.g. Body). Convenience for the common page-header/footer case instead of a separate set_property call.")] bool? printOnEveryPage = null)
    {
        // sectionType is a free string. An unknown section type, or a dataItemName that does not
        // exist, is reported by the Designer rather than here.
        var response = await client.SendAsync("AddSection", new { sectionType, dataItemName, printOnEveryPage });
        // The Designer's JSON, including the new band's name if it sends one, is returned
        // unchanged.
        return response.GetRawText();
    }

    /// <summary>
    /// targetId defaults to null, and the description says null or 'Report' selects the report
    /// itself. The names this tool returns are the exact spellings set_property expects.
    /// </summary>
    [McpServerTool(Name = "list_properties"), Description(
        "Lists every settable (non-collection) property on a band, control, or data item, with its type and current value - e.g. discover a band's 'PrintOnEveryPage' property before calling set_property. Enum properties also list their valid names. Omit targetId (or pass 'Report') for report-level properties like Landscape/PaperKind.")]
    public static async Task<string> ListProperties(DesignerPipeClient client,
        [Description("The band/control/data item name (see list_bands, or a control's returned name from add_label/add_text_box/etc). Omit for the report itself.")] string? targetId = null)
    {
        // Only the target name is sent, and the property list is built entirely by the Designer.
        var response = await client.SendAsync("ListProperties", new { targetId });
        // The listing is returned as raw JSON for the caller to read.
        return response.GetRawText();
    }

    /// <summary>
    /// value is typed object so a caller can send a bool, a number or a string. It is forwarded
    /// without any conversion, and interpreting it against the property's real type is left to the
    /// Designer.
    /// </summary>
    [McpServerTool(Name = "set_property"), Description(
        "Sets any single settable property on a band, control, or data item by name - the general escape hatch for anything the curated add_*/set_* tools don't have a dedicated parameter for (e.g. a band's PrintOnEveryPage, a control's Visible/CanGrow/Landscape on the report). Use list_properties first to see valid names/types - notably, several common AlveZa appearance properties are exposed with a trailing underscore (Font_, ForeColor_, BackColor_, Padding_, TextAlignment_, Borders_, BorderColor_, BorderWidth_, BorderDashStyle_) instead of the plain DevExpress name. Collection properties (Bands, Controls, Rows, Cells, Records) are rejected - use the dedicated add_*/remove_control tools for those.")]
    public static async Task<string> SetProperty(DesignerPipeClient client,
        [Description("The band/control/data item name (see list_bands, or a control's returned name). Omit (or pass 'Report') to target the report itself.")] string? targetId,
        [Description("The property name exactly as returned by list_properties, e.g. 'PrintOnEveryPage'.")] string propertyName,
        [Description("The new value: a plain bool/number for matching simple properties, or a string for everything else (enum name, 'Arial, 10pt, style=Bold' for a Font, '255, 0, 0' for a Color, etc - whatever the DevExpress property grid itself would accept as typed text).")] object value)
    {
        // A null targetId is forwarded as is, and per the description it means the report.
        var response = await client.SendAsync("SetProperty", new { targetId, propertyName, value });
        // The Designer's result is passed straight through.
        return response.GetRawText();
    }

    /// <summary>
    /// The whole list goes to the Designer in one command rather than as one call per target, so a
    /// single round trip covers every name.
    /// </summary>
    [McpServerTool(Name = "set_property_on_controls"), Description(
        "Sets one property to the same value on an explicit list of bands/controls/data items in a single call - the middle ground between set_property (one target) and set_property_on_all_controls (every control in the report, no filtering). Use this whenever the same tweak (alignment, font, border, ...) applies to a known, named handful of controls - e.g. every cell in one table row - instead of either a set_property call per control or the blast radius of set_property_on_all_controls. " +
        "Each target is resolved and applied independently - one bad name or a property that doesn't apply to one target's type doesn't stop the others; check each result's success/error. Same trailing-underscore property names as set_property (Font_, ForeColor_, TextAlignment_, Borders_, ...).")]
    public static async Task<string> SetPropertyOnControls(DesignerPipeClient client,
        [Description("The band/control/data item names to set the property on (see list_bands, or names returned by add_label/add_text_box/add_table's cellNames/etc).")] List<string> targetIds,
        [Description("The property name exactly as returned by list_properties, e.g. 'TextAlignment_'.")] string propertyName,
        [Description("The new value - same format rules as set_property (e.g. 'MiddleRight' for TextAlignment_, 'Arial, 10pt, style=Bold' for Font_).")] object value)
    {
        // targetIds is sent as given, including any duplicates or an empty list. Per-target
        // success and error entries arrive in the one response.
        var response = await client.SendAsync("SetPropertyOnControls", new { targetIds, propertyName, value });
        // The combined response is returned unchanged.
        return response.GetRawText();
    }

    /// <summary>
    /// No target is sent at all. Which controls are affected is decided entirely by the Designer's
    /// recursive walk over the report.
    /// </summary>
    [McpServerTool(Name = "set_property_on_all_controls"), Description(
        "Sets one property to the same value on EVERY control in the WHOLE report (recursively, including table rows/cells, in every band) - e.g. changing the font on every label/text box/cell at once. This has a large, easy-to-underestimate blast radius: it will just as happily re-style controls in a completely unrelated band as the ones actually intended. If the intent is really a specific, named handful of controls (e.g. just a totals row's 3 controls, or one table's cells) - which is the far more common case - use set_property_on_controls with an explicit targetIds list instead. " +
        "Controls that don't have a matching settable property are silently skipped (reported back in 'skipped'), so it's safe to run across mixed control types. Remember several common AlveZa appearance properties use a trailing underscore - use 'Font_' (not 'Font'), 'ForeColor_', 'BackColor_', etc; run list_properties on one representative control first if unsure of the exact name.")]
    public static async Task<string> SetPropertyOnAllControls(DesignerPipeClient client,
        [Description("The property name, e.g. 'Font_', 'ForeColor_', 'Visible'.")] string propertyName,
        [Description("The new value - same format rules as set_property (e.g. 'Bahnschrift, 12pt' for a Font_).")] object value)
    {
        // The payload is just the property name and value, with the same pass-through handling of
        // value as in SetProperty.
        var response = await client.SendAsync("SetPropertyOnAllControls", new { propertyName, value });
        // The reply, including the 'skipped' list the description mentions, is raw JSON returned
        // as is.
        return response.GetRawText();
    }

    /// <summary>
    /// Both colours are optional strings. A call with both left null still sends the command, and
    /// what that does is up to the Designer.
    /// </summary>
    [McpServerTool(Name = "set_even_odd_style"), Description(
        "Sets alternating ('pyjama'/zebra-striped) background colors for a repeating table row, applied automatically every other print iteration. Target the row control itself (e.g. 'tableRow8' from list_bands/describe_layout), not the containing band or table.")]
    public static async Task<string> SetEvenOddStyle(DesignerPipeClient client,
        [Description("The table row's name (see describe_layout's Rows entries, e.g. 'tableRow8').")] string targetId,
        [Description("Background color for even-numbered print iterations, e.g. 'White' or '255,255,255'. Omit to leave unset.")] string? evenBackColor = null,
        [Description("Background color for odd-numbered print iterations, e.g. 'LightGray' or '230,230,230'. Omit to leave unset.")] string? oddBackColor = null)
    {
        // Colour strings such as 'LightGray' or '230,230,230' are forwarded as text. Parsing them
        // is left to the Designer.
        var response = await client.SendAsync("SetEvenOddStyle", new { targetId, evenBackColor, oddBackColor });
        // The Designer's response is returned unchanged.
        return response.GetRawText();
    }

    /// <summary>
    /// index is a zero-based position in the parent's band list. For example, a caption Header
    /// added after a Body band can be moved to index 0 so that it prints before the list.
    /// </summary>
    [McpServerTool(Name = "move_band"), Description(
        "Repositions a band within its parent data item's band list. Matters when two bands share the same role (e.g. a one-time caption Header added after a Body band, which would otherwise print after the list instead of before it) - print order for same-kind stacked bands follows this collection order, not just band type.")]
    public static async Task<string> MoveBand(DesignerPipeClient client,
        [Description("The band's name (see list_bands), e.g. 'HeaderBand2'.")] string bandId,
        [Description("The target index within its parent's band list (0 = first/prints earliest).")] int index)
    {
        // Only the band name and the target index are sent, and no bounds check on index happens
        // here.
        var response = await client.SendAsync("MoveBand", new { bandId, index });
        // Whether the move succeeded is known only from this raw JSON.
        return response.GetRawText();
    }

    /// <summary>
    /// A single name parameter covers controls, bands and band-free data items. The request key
    /// stays controlId even when the name refers to a band or a data item.
    /// </summary>
    [McpServerTool(Name = "remove_control"), Description(
        "Removes a control, band, or non-repeating data item from the report by name. Works on: a control (as returned by add_label/add_text_box/add_table/etc); a band added by add_section, including a whole data item band added by add_root_data_item/add_nested_data_item (see list_bands); or a band-free lookup data item added by add_data_item.")]
    public static async Task<string> RemoveControl(DesignerPipeClient client,
        [Description("The name to remove - a control's name, a band's name, or a data item's name (see list_bands).")] string controlId)
    {
        // The name is sent unmodified, and the Designer decides what kind of element it refers to.
        var response = await client.SendAsync("RemoveControl", new { controlId });
        // The Designer's JSON is returned to the caller without inspection.
        return response.GetRawText();
    }
}

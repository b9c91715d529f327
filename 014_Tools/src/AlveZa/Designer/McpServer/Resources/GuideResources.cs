using System.ComponentModel;
using ModelContextProtocol.Server;

namespace AlveZa.Designer.McpServer.Resources;

/// <summary>
/// The two guides the server instructions tell the client to read before laying out bands or
/// data items: one per report type. Like the catalog tools, they need no running Designer.
/// </summary>
[McpServerResourceType]
public static class GuideResources
{
    [McpServerResource(UriTemplate = "guide://list-reports", Name = "list-reports", MimeType = "text/markdown"),
     Description("Conventions and band rules for list reports (one row per record of one table).")]
    public static string ListReports() => @"# List reports

A list report prints one row per record of one table, e.g. a customer list.

Data items:
- One root data item on the listed table. A new report has a placeholder 'Integer' data item band:
  rebind it with set_data_item_table; only use add_root_data_item when list_bands shows none.
- Lookups of single values (e.g. the customer's salesperson) are add_data_item with a dataItemLink;
  their fields go into the root data item's own bands.

Bands on the root data item, top to bottom:
1. Header with printOnEveryPage:true - the page header: report name, company name, date and page
   number (add_report_field), and the column header row: add_table with columnBindings,
   caption:true per column, so the column headers repeat on every page.
2. Body - the data row: add_table with the same columns, caption:false. Body prints once per
   record, so one table row is enough.
3. Footer - printed once after the last record: totals (FieldExtensions.<Field>.Sum on a Normal
   field, or the accumulator pattern for a FlowField).

Rules:
- Omit width on both add_table calls so the header and body columns line up at the full printable width.
- A Header added after the Body prints after the list: move_band it to index 0.
- GroupHeader/GroupFooter print only when the data item has GroupTotalFields set; use them for
  per-group subtotals, never for one-time content.
- List headers, not entries, unless asked otherwise.
";

    [McpServerResource(UriTemplate = "guide://document-reports", Name = "document-reports", MimeType = "text/markdown"),
     Description("Conventions and band rules for document reports (invoices, orders, credit memos: a header with its lines).")]
    public static string DocumentReports() => @"# Document reports

A document report prints one document per record of a header table (e.g. Sales Invoice Header,
table 112) with its lines (e.g. Sales Invoice Line, table 113).

Data items:
- The root data item is the header table (set_data_item_table on the placeholder, or
  add_root_data_item on an empty report).
- The lines are add_nested_data_item under it, joined by dataItemLink, e.g.
  ""Document No.=FIELD(No.)"". A nested data item has no bands until add_section gives it some.
- Single related records (customer, salesperson, company information) are add_data_item lookups
  with a dataItemLink; bind their fields inside the header data item's bands.

Bands:
1. Header on the root data item with printOnEveryPage:true - logo (add_picture_box on the picture
   field), company name and address, document title and number, page number.
2. Body on the root data item - the addresses and header fields: addresses as field groups
   (DataSetFieldName ""<DataItem>.FieldGroups.<externalName>"", MultiLine, CanGrow on the band),
   other fields as add_field_caption_label + add_text_box pairs.
3. Header on the lines data item - the column header row: add_table, caption:true.
4. Body on the lines data item - one line per record: add_table, caption:false.
5. Footer on the lines data item - totals: net amount, VAT and gross amount (VAT may be gross
   minus net).

Rules:
- Omit width on the header and body add_table calls so their columns line up.
- A Header added after its Body prints after the lines: move_band it to index 0.
- TransFooter/TransHeader carry running totals across a page break inside the lines.
";
}

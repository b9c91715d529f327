/*
 * Starts a Model Context Protocol server that talks to its client over standard input and output.
 * It builds a generic .NET host, sends all console logging to standard error, and registers one
 * shared DesignerPipeClient for the tools to use. It then adds the MCP server with a long block of
 * usage instructions and finds its tools and resources by scanning this assembly. Everything must
 * be registered on the builder before Build is called, because the service collection cannot be
 * changed after that. The final call runs the host and awaits it until it stops.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using AlveZa.Designer.McpServer.DesignerConnection;
using AlveZa.Designer.McpServer.Tools;

// Entry point: hosts the MCP server over stdio. Anything this process needs data from, it asks
// the Designer process for (via the named-pipe protocol).
var builder = Host.CreateApplicationBuilder(args);
// The stdio transport uses standard output for the protocol's JSON-RPC messages, so a log line
// written there would corrupt the stream the client reads. Trace is the lowest log level, so
// setting the standard-error threshold to Trace sends every console log message, of any level, to
// standard error. If the threshold were raised, messages below it would go back to standard
// output.
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

// As a singleton, one DesignerPipeClient instance is created on first resolution and shared by
// every tool call for the life of the process. Tool methods or tool classes that ask for it
// through dependency injection all get this same instance. Registering it as scoped or transient
// would instead create new instances, so any connection state held inside would no longer be
// shared between calls.
builder.Services.AddSingleton<DesignerPipeClient>();
builder.Services
    .AddMcpServer(options =>
    {
        // Server identity and top-level usage guidance.
#pragma warning disable MCPEXP002
        options.ServerInstructions = @"This server controls the AlveZa Designer, a DevExpress XtraReports-based report designer for
Microsoft Dynamics NAV / Business Central. Reports built here are rendered by the separate
AlveZa Render library, not by this server.

Report structure:
- A report is made of bands (custom AlveZa band types, e.g. report/page header & footer, group
  header & footer, detail), stacked top to bottom. Use list_bands / describe_layout before
  changing anything, and move_band to reorder them.
- Bands contain controls: labels, text boxes, images/picture boxes, barcodes, shapes, and tables.
- Data comes from data items, which form a hierarchy: one root data item plus nested data items,
  each bound to a Business Central table via set_data_item_table. Use list_tables and
  list_table_fields to discover what is available before binding - list_table_fields also
  returns each field's relation (relationTableNo/relationTableName/relationFieldNo), so a nested
  data item's join can be worked out up front instead of guessing at a dataItemLink.
- Before designing a report's structure from scratch, use search_report_catalog to look for a
  structurally similar existing AlveZa report to imitate (filter by category and/or table), then
  get_catalog_report_detail on a good match for its full band/control layout. Use recommend_fields
  on a table to see which of its fields real reports actually bind, ranked by how many distinct
  reports use them - most BC tables have far more fields than a report needs.
- Reports targeting Business Central are AL report extensions with a custom RDLC or Word layout
  uploaded as part of an extension app; reports without a BC package are plain AlveZa reports.
- There are typically two types of reports: list reports and document reports - read the
  ""guide://list-reports"" or ""guide://document-reports"" resource (whichever matches the report
  you're building) before laying out bands or data items, for the conventions and band-lifecycle
  rules specific to that type.
- Logos and page numbers are usually placed in the page header and footer, respectively, so they
  appear on every page. They use a normal header and not a group header - pass
  printOnEveryPage:true to add_section when creating it (instead of a separate set_property call).
- Use field groups when available - see ""Field groups"" below for what these actually are and how
  to bind one (they are a AlveZa naming convention, not the real AL fieldgroups{} table construct).

Field groups:
- A ""field group"" here is a AlveZa naming convention, not the real AL fieldgroups{} table
  construct (which this codebase never reads for reports) - any field whose name ends in ""Address""
  (Address, Bill-to Address, Ship-to Address, etc.) can be bound as ONE combined block instead of
  binding it as a plain field.
- Use list_field_groups (table number or name) to find qualifying fields on a table.
- To bind one: add a text box normally, then set_property its DataSetFieldName to
  ""<DataItemName>.FieldGroups.<externalName>"" (the externalName list_field_groups returns, e.g.
  ""Bill_toAddress"") instead of the plain field reference - this renders a formatted multi-line
  block (name, address lines, city/post code per the country's format, country name, contact).
  For a LIST report's table row (add_table with columnBindings), pass fieldGroup:true on that
  column instead - one call binds it, no separate set_property afterward. Give that column's cell
  room to actually show the multi-line block: set MultiLine on the cell (set_property), and
  CanGrow/CanShrink on the containing BODY BAND, not the cell itself (see ""Known limitations"").

Table rows (add_table with columnBindings):
- One add_table call per row (header row: caption=true per column; body row: caption=false) - see
  its own description for why this beats separately-positioned controls for a list report.
- Omit size.width so it defaults to the full printable page width - this is what makes a header
  row's columns line up with the body row's. Only pass an explicit width for a free-standing/
  narrower table.
- The response's rowNames/cellNames (row-major, cellNames[r][c]) give every generated row/cell's
  name, e.g. to set_property an unbound column's DataSetFieldName (for a fieldGroup binding, or any
  other case where columnBindings' dataItemName/fieldName/fieldGroup can't express what's needed)
  without a separate describe_layout/list_bands call just to find that name.

Text boxes and labels:
- Text boxes and labels should adjust the height to 150% of the font size, so that the design is not too cramped.

Images and pictures:
- Images should use Zoomed as the default sizing mode.
- Images cannot use the file name property to load an image from disk. Use the image property to load an image from a byte array instead.

QR codes and barcodes:
- QR codes and barcodes should use Byte as compaction mode.
- QR codes should not show the text value, as it is usually not needed and takes up space. Use the show_text property to hide it. 
  All other barcodes should show the text value. Use the show_text property to show it.

Source expressions:
- Source Expressions and Hyperlink are JavaScript expressions that can be used to calculate values for controls, data items, and properties.
- ""<DataItemName>.FieldExtensions.<FieldName>.<Method>"" is a scripting namespace for computed/
  formatted field operations, separate from FieldGroups above - available methods include
  Format(...), FormatAddress(...), Sum, HasValue, DateFormula, and Thumbnail (for an image field).
  Use this instead of a plain field reference when a value needs formatting/aggregation rather than
  a raw value.
- .Sum ONLY works on a Normal (stored) numeric field - NEVER on a FlowField, even a FlowField whose
  CalcFormula is itself a Sum (e.g. Customer's ""Sales (LCY)""/""Balance (LCY)"" - tempting choices for
  ""total revenue""/""total balance"" precisely because they sound like sums already). Binding .Sum to
  a FlowField compiles and opens fine, but fails at PRINT TIME in Business Central with ""Cannot
  calculate a sum of the values in the <Field> field in the <Table> table because one or more
  values are not normal numeric fields"" (confirmed 2026-08-25 by tracing AlveZa Report Management's
  SumFields handling to AL's own FieldRef.CalcSum, which has this restriction built into the
  platform - a stored SQL column is required, which a FlowField doesn't have). Check fieldClass via
  list_table_fields before binding .Sum - if the field that needs totaling is a FlowField, use the
  manual JS accumulator pattern below instead of guessing at a workaround.
- Manual accumulator for totaling a FlowField (or any value) across rows: all of a report's script
  hooks (OnPreDataItemScript, OnAfterGetRecordScript, a control's OnPrintScript, every
  SourceExpression) share ONE JS engine/global scope for the entire report run, so a plain `var`
  declared in one hook is still visible and mutable in a later one. Pattern (confirmed against a
  real AlveZa report using it for a computed profit total): set the repeating data item's
  OnPreDataItemScript to declare the accumulator once, e.g. ""var Total = 0;""; set its
  OnAfterGetRecordScript to increment it once per row, e.g. ""Total += Customer.Sales_LCY;""; then a
  footer/summary control's SourceExpression is simply the bare variable name, e.g. ""Total"" (not
  ""Customer.Total"" - it's a plain JS global, not a field reference). Reset it to 0 via a group
  control's OnPrintScript instead if a per-group rather than per-report total is needed.

Property naming:
- A control/band's own style overrides - Font, ForeColor, BackColor, Borders, BorderColor,
  BorderWidth, BorderDashStyle, Padding - are named with a trailing underscore in list_properties/
  set_property (Font_, ForeColor_, etc.), unlike describe_layout's RDLC-style ""@Font""/""@BackColor""
  JSON attributes, which have none. set_property retries with the ""_"" suffix automatically if the
  bare name isn't found, so guessing the bare form still works - but prefer the ""_"" form list_
  properties itself reports, since a genuinely wrong property name only gets a same-turn ""did you
  mean"" hint, not a silent retry.
- There is no separate HorzAlign/VertAlign property - both are one combined TextAlignment_ enum
  (e.g. ""TopLeft"", ""MiddleRight"", ""BottomCenter""). Setting only a horizontal or vertical intent
  still means passing the full combined name.
- The same tweak (alignment, font, border, ...) on a known, named handful of controls - e.g. every
  cell in one table row - is set_property_on_controls (an explicit targetIds list), not a
  set_property call per control and not set_property_on_all_controls (which touches literally
  every control in the report and has caused real damage: reported 2026-08-25 after it was used to
  just bold a totals row and silently re-bolded/re-fonted unrelated controls elsewhere in the same
  report, which then had to be manually found and reverted one by one).

Data item links:
- Pass dataItemLink field names plain, e.g. ""Document No.=FIELD(No.)"" - field names containing
  spaces or periods are auto-quoted into valid AL before being applied, so there's no need to add
  quotes yourself (and no risk of the unquoted form silently reaching Business Central - it used
  to compile-fail there with a confusing ""Reference 'Document' ... does not exist"" error).

Tool responses:
- A tool response occasionally includes a top-level ""warnings"" array - non-fatal notices (e.g.
  the report uses fonts missing on this machine, which will be substituted) that the Designer
  would otherwise have shown as a blocking dialog with nobody there to click it. The action still
  completed; read the warnings and mention them, but don't treat their presence as a failure.

Known limitations:
- Setting CanGrow or CanShrink via set_property fails with a DevExpress design-time
  NullReferenceException - confirmed on BOTH a table cell (CellCanGrowCanShrinkConverter) and a
  plain control like a text box (CanGrowCanShrinkConverter), so assume it's broken for any
  control/cell, not just table cells. Set CanGrow on the containing BAND instead (that property
  path works) if a row/control with long or wrapping text needs to grow - a fixed height on the
  control itself is the fallback otherwise.
- A report can define brand-new fields on an existing Business Central table (or a whole new
  table), auto-generated as a tableextension/table + pageextension AL object when the report is
  published (the Designer's ""ExtendTables""/""CreateTables"" report properties). This is NOT exposed
  via any tool on this server today - there is no way to read or add these through this MCP. If a
  report needs a field that doesn't exist on any table/extension, say so rather than guessing at a
  workaround.
- There is no tool to add a data item's ""calculated fields"" (its CalcFields list). If a value
  needs aggregation (e.g. summing a related table's amounts) rather than a raw field, use a
  FieldExtensions source expression instead (see ""Source expressions"" above) - that is the
  working alternative, not a fallback to guess around.

Data:
- Listing open entries is done by listing headers and not entries, unless otherwise specified.
- VAT is sometimes calculated by subtracting the net amount from the gross amount.

Extensions and table source:
- list_extensions lists every extension on the connected Business Central environment;
  list_report_dependencies lists just the active report's own extension plus the extensions it
  depends on (e.g. Base Application, AlveZa Core) - prefer this one when you already have a report open.
- list_extension_tables downloads and unpacks one extension (identified by the appId/appName/
  publisher/version from either list above) and lists its AL tables and table extensions.
- describe_extension_table returns the actual AL source code for one table or table extension -
  use it to see real field definitions, keys, and (for a tableextension) which table it extends,
  for inspiration on how tables are structured and how they relate to each other.
- Downloaded extensions are cached per Designer session, so listing tables and then reading
  several of them from the same extension only downloads it once.

Typical workflow:
1. list_open_reports to find the target report.
2. describe_layout and list_bands to understand the current structure first.
3. For a new report (or a new section of one), search_report_catalog for a structurally similar
   real report to imitate, and get_catalog_report_detail on the best match.
4. list_tables / list_table_fields (and list_field_groups for a combined address block,
   recommend_fields to prioritize which fields matter), then add_data_item / add_nested_data_item /
   add_root_data_item + set_data_item_table to wire up data - use list_table_fields' relation info
   to work out a nested data item's join rather than guessing.
5. add_section (pass printOnEveryPage for a page header/footer holding a logo/company name/page
   number/date - see ""Report structure"" above) / move_band to shape the bands, then add_label,
   add_text_box, add_table, add_image, add_picture_box, add_barcode, add_shape,
   add_field_caption_label, add_report_field to populate them.
6. list_properties before set_property / set_property_on_all_controls, and set_page_setup /
   set_even_odd_style for page and row formatting.
7. If you need more insight into how a table is structured or relates to others, use
   list_report_dependencies / list_extension_tables / describe_extension_table to read its AL source.";
#pragma warning restore MCPEXP002
    })
    .WithStdioServerTransport()
    .WithToolsFromAssembly()
    .WithResourcesFromAssembly();

// Build fixes the service registrations above, and RunAsync starts the hosted MCP server and keeps
// the process alive until the host is stopped. Because this file uses top-level statements,
// awaiting here makes the generated entry point asynchronous. Any startup failure from a
// registration surfaces as an exception from this call.
await builder.Build().RunAsync();

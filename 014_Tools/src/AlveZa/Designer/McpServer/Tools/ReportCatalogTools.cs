/*
 * Serves three MCP tools from report catalog data embedded in the assembly: a filtered catalog
 * search, a per-report layout lookup and a ranked list of the fields reports bind for a table.
 * Every resource is parsed once into static fields when the class is first used, and the tools
 * only read these cached structures. The field ranking is built by walking each report's saved
 * layout. It first maps data-item variable names to tables, then splits each control's source
 * expression into a table, a field and a binding kind. Catalog entries point at an archetype
 * representative, which is the report whose detail layout stands in for all of its
 * near-duplicates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;

namespace AlveZa.Designer.McpServer.Tools
{
    /// <summary>
    /// Offline catalog of real AlveZa standard reports, read from embedded resources. Nothing here
    /// talks to the Designer - it just reads the baked-in catalog - so it works even with Designer closed.
    /// </summary>
    [McpServerToolType]
    public static class ReportCatalogTools
    {
        /// <summary>
        /// Static initializers run in textual order, so DetailById must stay above
        /// FieldUsageByTable because BuildFieldUsageIndex reads it.
        /// </summary>
        private static readonly JsonArray CatalogEntries = LoadEmbeddedJsonArray("ReportCatalog.catalog.json").AsArray();
        private static readonly Dictionary<int, string> DetailById = LoadDetailFiles();
        private static readonly JsonArray ArchetypeEntries = LoadEmbeddedJsonArray("ReportCatalog.archetypes.json").AsArray();
        /// <summary>
        /// Maps each representative id to the size of its variant group. A repeated
        /// representativeId in the archetypes resource makes ToDictionary throw, which fails type
        /// initialization and every tool with it.
        /// </summary>
        private static readonly Dictionary<int, int> VariantCountByRepresentativeId = ArchetypeEntries
            .Select(e => e.AsObject())
            .ToDictionary(e => e["representativeId"]!.GetValue<int>(), e => e["variantCount"]!.GetValue<int>());
        private static readonly Dictionary<string, List<FieldUsageStat>> FieldUsageByTable = BuildFieldUsageIndex();

        [McpServerTool(Name = "search_report_catalog"),
         Description("Searches the baked-in catalog of AlveZa standard reports for structurally similar "
                     + "examples to imitate when building a new report - each entry gives its category "
                     + "(document/list/data-export/text-template), data-item table hierarchy, band shape, "
                     + "control usage, field-group bindings, and variantCount (how many near-duplicate real "
                     + "reports, including itself, share this exact structural shape - a higher count means a "
                     + "more standard/well-trodden pattern), with no need to open anything in the Designer. "
                     + "Near-duplicate reports (e.g. the half-dozen Sales Header/Line document variants) are "
                     + "collapsed to one archetype representative by default - pass includeVariants to see "
                     + "every matching report instead. Use get_catalog_report_detail on a result's id to "
                     + "fetch its full band/control layout, and recommend_fields to see which fields of a "
                     + "table are actually bound across this same corpus.")]
        public static string SearchReportCatalog(
            [Description("Filter to this category: document, list, data-export, or text-template. Omit to search all.")] string? category = null,
            [Description("Filter to reports with a data item bound to this table, e.g. '18', 'Table18', or '112'.")] string? table = null,
            [Description("Case-insensitive substring match against the report name.")] string? nameContains = null,
            [Description("Include every matching report, not just the one archetype representative per structural shape. Defaults to false.")] bool includeVariants = false)
        {
            // A null or empty table turns off the table filter. Otherwise "18" becomes "Table18",
            // so it can be compared case-insensitively with each data item's table.
            var normalizedTable = NormalizeTable(table);
            var results = CatalogEntries
                .Select(node => node!.AsObject())
                .Where(entry => category == null || string.Equals(entry["category"]?.GetValue<string>(), category, StringComparison.OrdinalIgnoreCase))
                .Where(entry => nameContains == null || (entry["name"]?.GetValue<string>() ?? "").Contains(nameContains, StringComparison.OrdinalIgnoreCase))
                .Where(entry => normalizedTable == null || entry["dataItems"]!.AsArray().Any(d => string.Equals(d!["table"]?.GetValue<string>(), normalizedTable, StringComparison.OrdinalIgnoreCase)))
                .Where(entry => includeVariants || entry["isArchetypeRepresentative"]!.GetValue<bool>())
                .Select(entry =>
                {
                    // The entry is cloned so that adding variantCount never mutates the cached
                    // CatalogEntries node, which later searches reuse.
                    var clone = entry.DeepClone().AsObject();
                    var representativeId = clone["archetypeRepresentativeId"]!.GetValue<int>();
                    // A representative missing from the archetypes map is reported as a group of
                    // one, which is the report itself.
                    clone["variantCount"] = VariantCountByRepresentativeId.TryGetValue(representativeId, out var count) ? count : 1;
                    return clone;
                });
            // The query is lazy: filtering and cloning run only while the serializer enumerates
            // it.
            return JsonSerializer.Serialize(results);
        }

        [McpServerTool(Name = "recommend_fields"),
         Description("Ranks a table's fields by how often real AlveZa standard reports actually bind them, "
                     + "mined from the same baked-in report corpus as search_report_catalog/get_catalog_report_detail "
                     + "- no Designer/BC connection needed. Use this to prioritize which of a table's "
                     + "(sometimes dozens of) fields are actually worth adding, before or alongside "
                     + "list_table_fields (which gives the authoritative live fieldNo/type/relation for a field "
                     + "once you've picked its name from here). kind is 'direct' (bind the plain field), "
                     + "'fieldGroup' (bind via FieldGroups - see list_field_groups), or 'computed' (bind via "
                     + "FieldExtensions, e.g. a formatted or aggregated value). reportsCount is how many "
                     + "distinct catalog reports use the field (a better relevance signal than totalCount, "
                     + "which can be inflated by one report using a field many times, e.g. once per table column). "
                     + "Returns an empty array if the table isn't bound by any report in the catalog - not "
                     + "every BC table appears in real AlveZa reports, and this is a usage signal, not a "
                     + "completeness guarantee.")]
        public static string RecommendFields(
            [Description("The table number, e.g. 18 for Customer.")] int? tableNo = null,
            [Description("The table name or number, e.g. '18', 'Table18', or 'Customer'. Used if tableNo is not given. Matched the same way as search_report_catalog's table filter.")] string? table = null,
            [Description("Max number of fields to return, most-used first. Defaults to 25.")] int limit = 25)
        {
            // tableNo wins whenever it has a value. For example, tableNo 18 with table "Customer"
            // looks up "Table18" and ignores the string.
            var tableName = tableNo.HasValue ? $"Table{tableNo.Value}" : NormalizeTable(table);
            if (tableName == null)
            {
                throw new InvalidOperationException("Pass tableNo or table.");
            }

            // The index uses a case-insensitive comparer, so "table18" finds the same list as
            // "Table18".
            if (!FieldUsageByTable.TryGetValue(tableName, out var usage))
            {
                // An unknown table is not an error and yields "[]", just like a table with no
                // recorded usage.
                return JsonSerializer.Serialize(Array.Empty<object>());
            }

            // The list is already sorted by BuildFieldUsageIndex, so Take keeps the top entries. A
            // limit of zero or less returns an empty array.
            var results = usage.Take(limit)
                .Select(s => new { fieldName = s.FieldName, kind = s.Kind, reportsCount = s.ReportsCount, totalCount = s.TotalCount });
            return JsonSerializer.Serialize(results);
        }

        [McpServerTool(Name = "get_catalog_report_detail"),
         Description("Returns the full band/control layout (same JSON shape as describe_layout + list_bands "
                     + "together) for a report in the baked-in catalog, keyed by the id from "
                     + "search_report_catalog. If id names a variant rather than its archetype's "
                     + "representative, returns the representative's layout instead (it's the same "
                     + "structural shape) and includes requestedId/representativeId so the substitution is visible.")]
        public static string GetCatalogReportDetail(
            [Description("The report id, as returned by search_report_catalog.")] int id)
        {
            // An id that is not in the catalog throws here, before any detail lookup, with a hint
            // to search first.
            var representativeId = ResolveRepresentativeId(id);
            if (!DetailById.TryGetValue(representativeId, out var json))
            {
                throw new InvalidOperationException($"No catalog detail found for report id {id}.");
            }

            // When a representative asks for itself, the cached JSON string is returned unchanged,
            // with no reparse.
            if (representativeId == id)
            {
                return json;
            }

            // A variant gets the representative's layout, reparsed so that the two extra
            // properties can be added without touching the cached string.
            var detail = JsonNode.Parse(json)!.AsObject();
            detail["requestedId"] = id;
            detail["representativeId"] = representativeId;
            return detail.ToJsonString();
        }

        private static int ResolveRepresentativeId(int id)
        {
            // This is a linear scan over the catalog, and the first entry with a matching id wins.
            var entry = CatalogEntries
                .Select(e => e!.AsObject())
                .FirstOrDefault(e => e["id"]!.GetValue<int>() == id);
            if (entry == null)
            {
                throw new InvalidOperationException($"Report id {id} is not in the catalog. Use search_report_catalog first.");
            }

            return entry["archetypeRepresentativeId"]!.GetValue<int>();
        }

        private static string? NormalizeTable(string? table)
        {
            if (string.IsNullOrEmpty(table))
            {
                return null;
            }

            var trimmed = table.Trim();
            // An input that already starts with "Table" in any case is kept as trimmed, so "
            // table112 " becomes "table112". Any other input gets the prefix, so "18" becomes
            // "Table18".
            return trimmed.StartsWith("Table", StringComparison.OrdinalIgnoreCase) ? trimmed : $"Table{trimmed}";
        }

        private static JsonNode LoadEmbeddedJsonArray(string logicalNameSuffix)
        {
            var assembly = typeof(ReportCatalogTools).Assembly;
            // Single requires exactly one resource name ending in the suffix. Zero or several
            // matches throw during static initialization.
            var resourceName = assembly.GetManifestResourceNames().Single(n => n.EndsWith(logicalNameSuffix, StringComparison.Ordinal));
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            return JsonNode.Parse(stream)!;
        }

        private static Dictionary<int, string> LoadDetailFiles()
        {
            var assembly = typeof(ReportCatalogTools).Assembly;
            // Every resource whose name contains this segment is treated as one report's detail
            // JSON.
            var detailResources = assembly.GetManifestResourceNames().Where(n => n.Contains(".ReportCatalog.detail.", StringComparison.Ordinal));
            var result = new Dictionary<int, string>();
            foreach (var resourceName in detailResources)
            {
                using var stream = assembly.GetManifestResourceStream(resourceName)!;
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                // The dictionary key is the id inside the JSON, not the resource name.
                var id = JsonNode.Parse(json)!["id"]!.GetValue<int>();
                // If two resources carry the same id, the one enumerated later replaces the
                // earlier one.
                result[id] = json;
            }

            return result;
        }

        /// <summary>
        /// Walks every catalog report's saved layout once and tallies, per standard table, how many
        /// real reports each Table field is actually bound to (direct data-item binding, a
        /// FieldExtensions formula/transforms, or a FieldGroups binding) - the same "what do real
        /// reports actually use" signal, just inverted from "what reports exist for this table" to
        /// "which fields of this table do reports use".
        /// </summary>
        private static Dictionary<string, List<FieldUsageStat>> BuildFieldUsageIndex()
        {
            var totals = new Dictionary<(string Table, string FieldName, string Kind), int>();
            var reportSets = new Dictionary<(string Table, string FieldName, string Kind), HashSet<int>>();

            // Each report is processed on its own. Its variable map is rebuilt per report, so the
            // same variable name in two reports can point at different tables.
            foreach (var (id, json) in DetailById)
            {
                // Reports with no layout object or no Bands object add nothing to the index.
                var layout = JsonNode.Parse(json)!.AsObject()["layout"] as JsonObject;
                if (layout?["Bands"] is not JsonObject bands)
                {
                    continue;
                }

                // All bands are scanned for data items before any control is read. A control can
                // then resolve a variable whose data item sits in a later band.
                var varNameToTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (_, band) in bands)
                {
                    CollectDataItemTables(band, varNameToTable);
                }

                foreach (var (_, band) in bands)
                {
                    CollectFieldUsage(band, varNameToTable, id, totals, reportSets);
                }
            }

            var index = new Dictionary<string, List<FieldUsageStat>>(StringComparer.OrdinalIgnoreCase);
            // totals and reportSets always share the same keys, because RecordFieldUsage writes
            // both together. This makes the reportSets[key] lookup safe.
            foreach (var (key, totalCount) in totals)
            {
                if (!index.TryGetValue(key.Table, out var stats))
                {
                    stats = new List<FieldUsageStat>();
                    index[key.Table] = stats;
                }

                // ReportsCount is the number of distinct report ids. For example, one report
                // binding Customer.Name in three cells gives TotalCount 3 and ReportsCount 1.
                stats.Add(new FieldUsageStat(key.FieldName, key.Kind, totalCount, reportSets[key].Count));
            }

            foreach (var stats in index.Values)
            {
                // Sorts by ReportsCount descending, with ties broken by TotalCount descending. So
                // (4 reports, 5 uses) comes before (4, 2), which comes before (3, 9).
                stats.Sort((a, b) => b.ReportsCount == a.ReportsCount ? b.TotalCount.CompareTo(a.TotalCount) : b.ReportsCount.CompareTo(a.ReportsCount));
            }

            return index;
        }

        /// <summary>
        /// Only nested "Bands" are followed here, so data items are found only on band nodes, not
        /// inside controls.
        /// </summary>
        private static void CollectDataItemTables(JsonNode? node, Dictionary<string, string> varNameToTable)
        {
            if (node is not JsonObject obj)
            {
                return;
            }

            if (obj["@ControlType"]?.GetValue<string>() == "DataItem")
            {
                var varName = obj["@DataItemVarName"]?.GetValue<string>();
                var table = obj["@DataItemTable"]?.GetValue<string>();
                // A data item with no variable name or no table is skipped, and a later item with
                // the same variable name overwrites an earlier one.
                if (!string.IsNullOrEmpty(varName) && !string.IsNullOrEmpty(table))
                {
                    varNameToTable[varName] = table;
                }
            }

            if (obj["Bands"] is JsonObject childBands)
            {
                foreach (var (_, childBand) in childBands)
                {
                    CollectDataItemTables(childBand, varNameToTable);
                }
            }
        }

        /// <summary>
        /// Walks the band tree and hands every top-level control of each band to
        /// WalkControlForFieldUsage, which handles nesting below that.
        /// </summary>
        private static void CollectFieldUsage(JsonNode? node, Dictionary<string, string> varNameToTable, int reportId, Dictionary<(string Table, string FieldName, string Kind), int> totals, Dictionary<(string Table, string FieldName, string Kind), HashSet<int>> reportSets)
        {
            if (node is not JsonObject obj)
            {
                return;
            }

            if (obj["Controls"] is JsonObject controls)
            {
                foreach (var (_, control) in controls)
                {
                    WalkControlForFieldUsage(control, varNameToTable, reportId, totals, reportSets);
                }
            }

            if (obj["Bands"] is JsonObject childBands)
            {
                foreach (var (_, band) in childBands)
                {
                    CollectFieldUsage(band, varNameToTable, reportId, totals, reportSets);
                }
            }
        }

        /// <summary>
        /// Records the control's own source expression and then recurses into child controls and
        /// into table cells. Cells are walked with this same method, so a cell can carry an
        /// expression and children of its own.
        /// </summary>
        private static void WalkControlForFieldUsage(JsonNode? node, Dictionary<string, string> varNameToTable, int reportId, Dictionary<(string Table, string FieldName, string Kind), int> totals, Dictionary<(string Table, string FieldName, string Kind), HashSet<int>> reportSets)
        {
            if (node is not JsonObject obj)
            {
                return;
            }

            var sourceExpression = obj["@SourceExpression"]?.GetValue<string>();
            if (sourceExpression != null)
            {
                RecordFieldUsage(sourceExpression, varNameToTable, reportId, totals, reportSets);
            }

            if (obj["Controls"] is JsonObject childControls)
            {
                foreach (var (_, child) in childControls)
                {
                    WalkControlForFieldUsage(child, varNameToTable, reportId, totals, reportSets);
                }
            }

            if (obj["Rows"] is JsonObject rows)
            {
                foreach (var (_, row) in rows)
                {
                    // Rows that are not objects or have no Cells object are skipped, so the other
                    // rows are still walked.
                    if (row is not JsonObject rowObj || rowObj["Cells"] is not JsonObject cells)
                    {
                        continue;
                    }

                    foreach (var (_, cell) in cells)
                    {
                        WalkControlForFieldUsage(cell, varNameToTable, reportId, totals, reportSets);
                    }
                }
            }
        }

        private static void RecordFieldUsage(string sourceExpression, Dictionary<string, string> varNameToTable, int reportId, Dictionary<(string Table, string FieldName, string Kind), int> totals, Dictionary<(string Table, string FieldName, string Kind), HashSet<int>> reportSets)
        {
            // Everything from the first '(' onwards is dropped, so
            // "Customer.FieldExtensions.Balance(x)" is read as "Customer.FieldExtensions.Balance".
            // "Format(Customer.Name)" becomes just "Format" and is ignored.
            var cutoff = sourceExpression.IndexOf('(');
            var beforeCall = cutoff >= 0 ? sourceExpression[..cutoff] : sourceExpression;
            var parts = beforeCall.Split('.');
            // A bare name with no dot, such as a constant or a report variable, is not a table
            // field.
            if (parts.Length < 2)
            {
                return;
            }

            // The first segment must be a data-item variable of this report. Expressions rooted in
            // anything else are ignored.
            if (!varNameToTable.TryGetValue(parts[0], out var tableName))
            {
                return;
            }

            string? fieldName = null;
            var kind = "direct";
            // "Cust.Name" gives the direct field Name. "Cust.FieldExtensions.X" gives X as
            // computed, and "Cust.FieldGroups.X" gives X as fieldGroup. Any other path of three or
            // more parts, such as "Cust.Address.City", leaves fieldName null and is dropped.
            if (parts.Length == 2)
            {
                fieldName = parts[1];
            }
            else if (parts.Length >= 3 && parts[1] == "FieldExtensions")
            {
                fieldName = parts[2];
                kind = "computed";
            }
            else if (parts.Length >= 3 && parts[1] == "FieldGroups")
            {
                fieldName = parts[2];
                kind = "fieldGroup";
            }

            if (string.IsNullOrEmpty(fieldName))
            {
                return;
            }

            // The binding kind is part of the key, so the same field name bound directly and
            // through FieldGroups is counted as two separate entries.
            var key = (tableName, fieldName, kind);
            // totals counts every occurrence, while the set below counts each report once.
            totals[key] = totals.GetValueOrDefault(key) + 1;
            if (!reportSets.TryGetValue(key, out var set))
            {
                set = new HashSet<int>();
                reportSets[key] = set;
            }

            set.Add(reportId);
        }

        /// <summary>
        /// One ranked row for a table: the field name, how it is bound, its total number of
        /// bindings and the number of distinct reports that bind it.
        /// </summary>
        private sealed record FieldUsageStat(string FieldName, string Kind, int TotalCount, int ReportsCount);
    }
}

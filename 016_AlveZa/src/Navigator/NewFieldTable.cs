using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace AlveZa
{
    /// <summary>
    /// Tables and fields from Business Central: the OData page "Fields" of a web service URL, or the
    /// symbols of an extension.
    /// </summary>
    public class NewFieldTable : TableUtils.FieldTable
    {
        public NavoDataClient oDataService;

        private NewFieldTable() { }

        public NewFieldTable(string url)
        {
            Url = url;
            oDataService = new NavoDataClient(url);
            foreach (var field in oDataService.GetData<Field>(null))
            {
                Table(field.TableNo, field.TableName).Fields.Add(new TableUtils.NavField
                {
                    TableNo = field.TableNo,
                    FieldNo = field.FieldNo,
                    FieldName = field.FieldName,
                    ExternalName = Utils.CreateValidId(field.FieldName),
                    Type = field.Type,
                    Class = field.Class ?? "Normal",
                    RelationTableNo = field.RelationTableNo,
                    RelationFieldNo = field.RelationFieldNo,
                    OptionString = field.OptionString,
                    DecimalPlaces = field.DecimalPlaces,
                    HasDecimalPlacesProperty = !string.IsNullOrEmpty(field.DecimalPlaces),
                });
            }
        }

        private TableUtils.NavTable Table(int tableNo, string tableName)
        {
            TableUtils.NavTable table;
            if (!Tables.TryGetValue(tableNo, out table))
                Tables[tableNo] = table = new TableUtils.NavTable { TableNo = tableNo, TableName = tableName };
            return table;
        }

        public static TableUtils.FieldTable NewFieldTableFactory(string url)
        {
            return new NewFieldTable(url);
        }

        /// <summary>The tables of an extension's symbols (SymbolReference.json).</summary>
        public static TableUtils.FieldTable DeserializeJson(string json)
        {
            Symbols symbols;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                symbols = (Symbols)new DataContractJsonSerializer(typeof(Symbols)).ReadObject(stream);
            var result = new NewFieldTable();
            foreach (var table in symbols.Tables ?? new List<Symbol>())
                foreach (var field in table.Fields ?? new List<Symbol>())
                    result.Table(table.Id, table.Name).Fields.Add(new TableUtils.NavField { TableNo = table.Id, FieldNo = field.Id, FieldName = field.Name, ExternalName = Utils.CreateValidId(field.Name), Type = field.TypeDefinition?.Name });
            return result;
        }

        /// <summary>One field as the OData page "Fields" lists it.</summary>
        public class Field
        {
            public int TableNo { get; set; }
            public string TableName { get; set; }
            public int FieldNo { get; set; }
            public string FieldName { get; set; }
            public string Type { get; set; }
            public string Class { get; set; }
            public int? RelationTableNo { get; set; }
            public int? RelationFieldNo { get; set; }
            public string OptionString { get; set; }
            public string DecimalPlaces { get; set; }
        }

        public class Symbols
        {
            public List<Symbol> Tables { get; set; }
        }

        public class Symbol
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public List<Symbol> Fields { get; set; }
            public Symbol TypeDefinition { get; set; }
        }
    }
}

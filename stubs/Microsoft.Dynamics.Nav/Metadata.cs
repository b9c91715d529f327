// Stand-in for the ERP server runtime's metadata (NCLMeta* in Microsoft.Dynamics.Nav.Runtime, the report
// data item metadata in Microsoft.Dynamics.Nav.Types.Metadata): tables, fields, keys and options that a host
// defines before it fills records.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Dynamics.Nav.Types;

namespace Microsoft.Dynamics.Nav.Runtime
{
    public enum FieldClass { Normal, FlowField, FlowFilter }

    public class NCLOptionMetadata
    {
        private readonly string[] captions;
        private readonly string[] options;

        /// <summary>The options (as "A,B,C") and their captions in the same order; without captions the options are shown.</summary>
        public NCLOptionMetadata(string optionString = null, params string[] captions)
        {
            OptionString = optionString;
            options = optionString?.Split(',') ?? new string[0];
            this.captions = captions != null && captions.Length > 0 ? captions : options;
        }

        public string OptionString { get; }
        public string GetCaptionFromIndex(int index) => index >= 0 && index < captions.Length ? captions[index] : index.ToString();
        public int GetIndexFromOption(string option) => Array.IndexOf(options, option);
    }

    public class NCLMetaFieldRelation
    {
        public NCLMetaFieldRelation(int sourceTableId, int sourceFieldId = 0)
        {
            SourceTableId = sourceTableId;
            SourceFieldId = sourceFieldId;
        }

        public int SourceTableId { get; }
        /// <summary>The related field, 0 for the related table's primary key.</summary>
        public int SourceFieldId { get; }
    }

    public class NCLMetaField
    {
        public NCLMetaField(int fieldNo, string fieldName, NavType navType, int length = 0, FieldClass fieldClass = FieldClass.Normal)
        {
            FieldNo = fieldNo;
            FieldName = fieldName;
            FieldNavType = navType;
            FieldLength = length > 0 ? length : 250;
            FieldClass = fieldClass;
            Caption = fieldName;
        }

        public int FieldNo { get; set; }
        public string FieldName { get; }
        public string Caption { get; set; }
        public NavType FieldNavType { get; }
        public int FieldLength { get; }
        public FieldClass FieldClass { get; set; }
        public bool FieldIsTimestamp { get; set; }
        public bool FieldActive { get; set; } = true;
        public NCLOptionMetadata FieldOptionMetadata { get; set; } = new NCLOptionMetadata();
        public IList<NCLMetaFieldRelation> FieldRelations { get; set; } = new List<NCLMetaFieldRelation>();
    }

    public class NCLMetaKey
    {
        public NCLMetaKey(IList<NCLMetaField> fields) { KeyFieldsList = new ReadOnlyCollection<NCLMetaField>(fields); }
        public ReadOnlyCollection<NCLMetaField> KeyFieldsList { get; }
        public int KeyFieldCount => KeyFieldsList.Count;
    }

    /// <summary>A table's shape. Tables are registered with Define; a record of an unknown table has no fields.</summary>
    public class NCLMetaTable
    {
        private static readonly Dictionary<int, NCLMetaTable> Tables = new Dictionary<int, NCLMetaTable>();
        private readonly List<NCLMetaKey> keys = new List<NCLMetaKey>();

        /// <summary>The first key listed is the primary key (the first field where none is given).</summary>
        public NCLMetaTable(int tableId, string tableName, IEnumerable<NCLMetaField> fields, params int[][] keys)
        {
            TableId = tableId;
            TableName = tableName;
            Caption = tableName;
            Fields = new ReadOnlyCollection<NCLMetaField>(fields.ToList());
            foreach (var key in keys)
                this.keys.Add(new NCLMetaKey(key.Select(GetFieldByNo).Where(f => f != null).ToList()));
            if (this.keys.Count == 0)
                this.keys.Add(new NCLMetaKey(Fields.Take(1).ToList()));
        }

        public int TableId { get; }
        public string TableName { get; }
        public string Caption { get; set; }
        public ReadOnlyCollection<NCLMetaField> Fields { get; }
        public NCLCaptionStrings Captions { get; set; } = new NCLCaptionStrings();
        public int KeyCount => keys.Count;

        public NCLMetaField GetFieldByNo(int fieldNo) => Fields.FirstOrDefault(f => f.FieldNo == fieldNo);

        public bool TryGetFieldByNo(int fieldNo, out NCLMetaField field)
        {
            field = GetFieldByNo(fieldNo);
            return field != null;
        }

        public bool TryGetFieldByName(string name, out NCLMetaField field)
        {
            field = Fields.FirstOrDefault(f => string.Equals(f.FieldName, name, StringComparison.OrdinalIgnoreCase));
            return field != null;
        }

        public NCLMetaKey GetKeyByIndex(int index) => keys[index];

        public static void Define(NCLMetaTable table)
        {
            lock (Tables)
                Tables[table.TableId] = table;
        }

        public static NCLMetaTable Get(int tableId)
        {
            lock (Tables)
                return Tables.TryGetValue(tableId, out var table) ? table : new NCLMetaTable(tableId, "Table" + tableId, new NCLMetaField[0]);
        }
    }

    /// <summary>Captions in several languages, by Windows language id.</summary>
    public class NCLCaptionStrings
    {
        private readonly Dictionary<int, string> captions = new Dictionary<int, string>();
        public void Set(int languageId, string caption) => captions[languageId] = caption;
        public string Get(int languageId) => captions.TryGetValue(languageId, out var c) ? c : null;
    }

    public class NCLMetadata
    {
        public NCLMetaTable GetTable(int tableId) => NCLMetaTable.Get(tableId);
    }

    /// <summary>A codeunit's metadata: its instances come from the factory the host gives.</summary>
    public class NCLMetaCodeunit
    {
        private readonly Func<NavCodeunit> factory;
        public NCLMetaCodeunit(int codeunitId, Func<NavCodeunit> factory)
        {
            CodeunitId = codeunitId;
            this.factory = factory;
        }

        public int CodeunitId { get; }
        public NavCodeunit CreateObjectInstance() => factory();
    }
}

namespace Microsoft.Dynamics.Nav.Types.Metadata
{
    public class MetaDataItemColumn
    {
        public string Name { get; set; }
        public int FieldNo { get; set; }
        public override string ToString() => Name;
    }

    public class MetaDataItem
    {
        public int Id { get; set; }
        public string DataItemVarName { get; set; }
        public int DataItemTableId { get; set; }
        public List<MetaDataItemColumn> Columns { get; set; } = new List<MetaDataItemColumn>();
    }
}

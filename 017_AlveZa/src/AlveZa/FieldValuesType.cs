/*
 * Gives script code named access to the fields of one Report.AddressRecord: each wrapper passes
 * the record and a static reader (and, for the top-level values, a writer) to the ScriptValues
 * base. The top-level object reads through GetFieldObject and writes through SetFieldValue. Its
 * five nested wrappers are built once in its constructor, share the same record, and send names to
 * captions, extensions, group formatting, lookups and option objects. Option access takes two
 * steps: FieldOptions yields a FieldOptionType for one field, and that object's reader maps an
 * option name to its caption. The remaining members forward record queries and compute a
 * salutation and an end-of-set check.
 */
namespace AlveZa
{
    // ==========================================================
    // Object Field ValueBlock handling
    //  - FieldValuesType(report) class is a wrapper that provide access to caption
    // ==========================================================
    using System;

    public class FieldValuesType : ScriptValues
    {

        public class FieldCaptionsType : ScriptValues
        {
            internal FieldCaptionsType(global::AlveZa.Report.AddressRecord report) :
                base(report, new FieldReader(GetCaptionValue), null)
            {
            }
            internal static object GetCaptionValue(global::AlveZa.Report.AddressRecord report, string name)
            {
                return report.GetWrappedText(name);
            }

        }
        public class FieldExtensionsType : ScriptValues
        {
            internal FieldExtensionsType(global::AlveZa.Report.AddressRecord report) :
                base(report, new FieldReader(GetExtensionValue), null)
            {
            }
            internal static object GetExtensionValue(global::AlveZa.Report.AddressRecord report, string name)
            {
                return report.GetFieldExtension(name);
            }
        }

        /// <summary>
        /// Formats one group name with a chosen delimiter; ToString uses ";" and the shorter
        /// overloads fill in values from the record's Context, so all three end in
        /// BuildSuffixedFormat.
        /// </summary>
        public class FieldGroup
        {
            private global::AlveZa.Report.AddressRecord _report;
            private string _groupName;

            public override string ToString()
            {
                return Format(";");
            }
            public string Format(string Delimiter)
            {
                // The result of Context.__nd0058c455ed39e377575311a fills the LanguageId argument,
                // the same value FormatGroup uses.
                return Format(Delimiter, _report.Context.__nd0058c455ed39e377575311a());
            }
            public string Format(string Delimiter, int LanguageId)
            {
                return _report.BuildSuffixedFormat(_groupName, Delimiter, LanguageId, _report.Context.__ndd1be86388b1a2fde0eb0bf6());
            }
        }
        public class FieldGroupsType : ScriptValues
        {
            internal FieldGroupsType(global::AlveZa.Report.AddressRecord report) :
                base(report, new FieldReader(FormatGroup), null)
            {
            }
            internal static object FormatGroup(global::AlveZa.Report.AddressRecord report, string propertyName)
            {
                // Uses the same ";" delimiter and Context values as FieldGroup.ToString, so a
                // group read by name here formats like a FieldGroup's default string for that
                // name.
                return report.BuildSuffixedFormat(propertyName, ";", report.Context.__nd0058c455ed39e377575311a(), report.Context.__ndd1be86388b1a2fde0eb0bf6());
            }
        }

        public class FieldLookupsType : ScriptValues
        {
            internal FieldLookupsType(global::AlveZa.Report.AddressRecord report) :
                base(report, new FieldReader(GetLookupValue), null)
            {
            }
            internal static object GetLookupValue(global::AlveZa.Report.AddressRecord report, string name)
            {
                return report.GetValue2(name, false);
            }
        }

        public class FieldOptionType : ScriptValues
        {

            /// <summary>
            /// The field name is stored in the shared record's tableAlias, not in this object, so
            /// GetOptionCaption uses whichever name was stored last on that record; creating an
            /// option object for another field on the same record changes what this one resolves.
            /// </summary>
            internal FieldOptionType(global::AlveZa.Report.AddressRecord report, string propertyName) :
                base(report, new FieldReader(GetOptionCaption), null)
            {
                report.tableAlias = propertyName;
            }
            internal static object GetOptionCaption(global::AlveZa.Report.AddressRecord report, string name)
            {
                var fDef = report.GetMetaField(report.tableAlias, false);
                // A null OptionString means the field has no option list, and control falls
                // through to the exception.
                if (fDef.FieldOptionMetadata.OptionString != null) // Is an Option Type
                {
                    // Split keeps empty entries, so "Open,,Closed" yields three options with an
                    // empty one in the middle, which is the entry BLANK can match.
                    var opts = fDef.FieldOptionMetadata.OptionString.Split(new char[] { ',' });
                    if (name == "BLANK") // BLANK stands for the empty option
                    {
                        name = "";
                    }
                    for (int i = 0; i < opts.Length; i++)
                    {
                        // Remove invalid char caused by ',' = '_x002C_' eg. "Approved,Rejected,Pending,Available_x002C_ Release"
                        if (name == "" ? opts[i] == "" : Utils.CreateValidId(opts[i]) == name)
                        {
                            // The matched option text is turned into its index, and that index
                            // into the caption that is returned.
                            return fDef.FieldOptionMetadata.GetCaptionFromIndex(fDef.FieldOptionMetadata.GetIndexFromOption(opts[i]));
                        }
                    }
                }
                // Reached when the field has no option list or no entry matches, including BLANK
                // on a list without an empty entry.
                throw new System.Exception("Unable to find Field '" + name + "' in definition of Table '" + report.TypeName + "', Fieldname '" + report.tableAlias + "'");
            }
            public object Item { get => bap.Invoke(bao, "AlveZaEmptyNamedParam"); }
        }
        public class FieldOptionsType : ScriptValues
        {
            internal FieldOptionsType(global::AlveZa.Report.AddressRecord report) :
                base(report, new FieldReader(CreateOption), null)
            {
            }
            internal static object CreateOption(global::AlveZa.Report.AddressRecord report, string name)
            {
                // Each read builds a new FieldOptionType, which also overwrites report.tableAlias
                // with this name.
                return new FieldValuesType.FieldOptionType(report, name);
            }
        }

        /// <summary>
        /// The nested wrappers are created once here, so each property below returns the same
        /// instance for the life of this object.
        /// </summary>
        internal FieldValuesType(global::AlveZa.Report.AddressRecord report) :
            base(report,
                new FieldReader(ReadValue),
                new FieldWriter(WriteValue))
        {
            _FieldGroups = new FieldGroupsType(report);
            _FieldCaptions = new FieldCaptionsType(report);
            _FieldLookups = new FieldLookupsType(report);
            _FieldExtensions = new FieldExtensionsType(report);
            _FieldOptions = new FieldOptionsType(report);
        }
        internal static object ReadValue(global::AlveZa.Report.AddressRecord report, string name)
        {
            return report.GetFieldObject(name, false);
        }
        /// <summary>
        /// The value is handed on as is; this method does no conversion.
        /// </summary>
        internal static void WriteValue(global::AlveZa.Report.AddressRecord report, string name, object value)
        {
            report.SetFieldValue(name, value);
        }
        private FieldCaptionsType _FieldCaptions;
        private FieldExtensionsType _FieldExtensions;
        private FieldGroupsType _FieldGroups;
        private FieldLookupsType _FieldLookups;
        private FieldOptionsType _FieldOptions;

        public FieldCaptionsType FieldCaptions
        {
            get
            {
                return _FieldCaptions;
            }
        }

        public FieldGroupsType FieldGroups
        {
            get
            {
                return _FieldGroups;
            }
        }
        public FieldLookupsType FieldLookups
        {
            get
            {
                return _FieldLookups;
            }
        }
        public FieldOptionsType FieldOptions
        {
            get
            {
                return _FieldOptions;
            }
        }
        public FieldExtensionsType FieldExtensions
        {
            get
            {

                return _FieldExtensions;
            }
        }
        public string GetCaption()
        {
            return bao.FormatAddress2();
        }
        public int GetOptionValue(string ExternalFieldName)
        { 
		   return bao.GetOptionValue(ExternalFieldName);
		}
        public string GetFilter(string ExternalFieldName)
        {
            return bao.GetFieldFilter(ExternalFieldName);
        }
        public string GetFilters()
        { 
		   return bao.GetAllFilters();
        }

        /// <summary>
        /// A call with no arguments passes an empty array, not null.
        /// </summary>
        public void CalcFields(params string[] ExternalFieldNames)
        {
            bao.CalcFieldsByName(ExternalFieldNames);
        }
        public void SetAutoCalcFields(params string[] ExternalFieldNames)
        {
            bao.EnableAutoCalcFields(ExternalFieldNames);
        }
        /// <summary>
        /// Picks the field that holds the salutation code by table number, then passes that field's
        /// value through Context.alj. A field ID left at zero means no field was found, and "" is
        /// returned.
        /// </summary>
        public string GetSalutation()
        {
            int salutationCode;
            int salutationFieldID = 0;
            string salutation;
            // all hardcoded data related IDs are from NAV ENG
            salutationCode = bao.Record.TableID;
            switch (salutationCode)
            {
                case 18: salutationFieldID = 5049; break;///<summary> Table(IDs 5049) Customer</summary>
                case 36: case 38:
                    // Field 1 must hold a NavOption, or the cast throws InvalidCastException. For
                    // example, value 2 selects field 5053 and value 0 selects 5052, while a value
                    // outside 0 to 5 leaves the ID at 0, so the method returns "".
                    switch (((global::Microsoft.Dynamics.Nav.Runtime.NavOption)bao.Record.GetFieldValue(1)).Value)
                    {
                        case 0: case 1: case 5: salutationFieldID = 5052; break;///<summary>Table(IDs 5052-2) SalesDoc Invoice(Customer), Blank</summary>
                        case 2: case 3: case 4: salutationFieldID = 5053; break;///<summary>Table(IDs 5052-2) SalesDoc Credit, Quote, Order</summary>
                    }
                    break;
                case 112: case 114: case 120: case 122: case 124:  case 5900: salutationFieldID = 5053; break;///<summary>Table(IDs 5049-3) PurchInvoice, Credit, Receipt, Order</summary>
                default://Other Tables and CustomTables with the salutation language data raltion 
                    // Every field is scanned, and the ID is overwritten on each relation whose
                    // source is table 5050, so when several fields qualify the last one in Fields
                    // order is used.
                    foreach (var f in bao.Record.MetaTable.Fields)
                    {
                        if (f.FieldRelations != null)
                            foreach (var r in f.FieldRelations)
                                if (r.SourceTableId == 5050) ///<summary>Table(IDs 5050) Salutation</summary>
                                    salutationFieldID = f.FieldNo;
                    }
                    break;

            }

            if (salutationFieldID != 0)
            {
                // The chosen field's value must be a NavCode, or the cast throws.
                salutation = bao.Context.alj((global::Microsoft.Dynamics.Nav.Runtime.NavCode)bao.Record.GetFieldValue(salutationFieldID));
                return salutation;
            }
            else
                return "";

        }
        public bool IsLastRecord
        {
            get
            {
                // A temporary record is built from the current record's metadata and the record
                // itself, a normal one from only its parent and table number; both ignore security
                // filtering.
                var r = bao.Record.IsTemporary ? new global::Microsoft.Dynamics.Nav.Runtime.NavRecord(bao.Record.Parent, bao.Record.ObjectId.ObjectNumber, bao.Record.MetaTable, bao.Record.IsTemporary, bao.Record, bao.Record.CompanyName, global::Microsoft.Dynamics.Nav.Runtime.SecurityFiltering.Ignored) : new global::Microsoft.Dynamics.Nav.Runtime.NavRecord(bao.Record.Parent, bao.Record.ObjectId.ObjectNumber, global::Microsoft.Dynamics.Nav.Runtime.SecurityFiltering.Ignored);
                // Stepping the copy leaves the script's record at its current position. ALNext
                // returns the number of records moved, so any result other than 1 makes the result true.
                r.ALCopy(bao.Record, bao.Record.IsTemporary);
                var retVal = ((r.ALNext() != 1));
                // The copy is only needed for the single step, so it is disposed before the result
                // is returned.
                r.Dispose();
                return retVal;
            }
        }
    }
}

namespace AlveZa
{
    public class FieldValuesType : ScriptValues {
        private FieldCaptionsType _FieldCaptions;

        private FieldGroupsType _FieldGroups;

        private FieldLookupsType _FieldLookups;

        private FieldExtensionsType _FieldExtensions;

        private FieldOptionsType _FieldOptions;

        internal FieldValuesType(Report.NavRecordBase report) : 
                base(report, new ValueProvider(FieldValuesType.ReadValue), new FieldAction(FieldValuesType.WriteValue)) {
            this._FieldGroups = new FieldGroupsType(report);
            this._FieldCaptions = new FieldCaptionsType(report);
            this._FieldLookups = new FieldLookupsType(report);
            this._FieldExtensions = new FieldExtensionsType(report);
            this._FieldOptions = new FieldOptionsType(report);
        }

        internal static object ReadValue(Report.NavRecordBase report, string name) {
            // Passing false here differs from FieldExtensionsType, which reads the field extension by
            // name only.
            return report.ReadFormattedValue(name, false);
        }

        internal static void WriteValue(Report.NavRecordBase report, string name, object value) {
            report.WriteFieldValue(name, value);
        }

        /// Get the external field caption corresponding to an external report field.
        public FieldCaptionsType FieldCaptions {
            get {
                return this._FieldCaptions;
            }
        }

        /// Get the value of a Designer Data Item group identified by its external name.
        public FieldGroupsType FieldGroups {
            get {
                return this._FieldGroups;
            }
        }

        /// Get a record that corresponds to an external field that is defined as a TableRelation.
        public FieldLookupsType FieldLookups {
            get {
                return this._FieldLookups;
            }
        }

        /// Get the value of field option index for external report field that is defined as an Option (Enum) type.
        public FieldOptionsType FieldOptions {
            get {
                return this._FieldOptions;
            }
        }

        /// Get the value of a custom field extension identified by its external name.
        public FieldExtensionsType FieldExtensions {
            get {
                return this._FieldExtensions;
            }
        }

        /// Get the field caption for the current data item column.
        public string GetCaption() {
            return (ScriptContext.GetWrappedCaption(ScriptContext.tableCaptionName));
        }

        /// Get the option index value that corresponds to the value of an option type field identified by it's external report field name.
        /// ExternalFieldName Name of the external field
        public int GetOptionValue(string ExternalFieldName) {
            return (ScriptContext.GetOptionValue(ExternalFieldName));
        }

        /// Get the filter applied to the Designer Data Item column identified with ExternalFieldName
        /// ExternalFieldName Name of the column
        public string GetFilter(string ExternalFieldName) {
            return (ScriptContext.GetFilterText(ExternalFieldName));
        }

        /// Get Designer Data Item filter string for the current column.
        public string GetFilters() {
            return (ScriptContext.GetAllFilters());
        }

        /// Recalculate the value of formula fields
        /// ExternalFieldNames "list of fields to calculate (not required if field list is defined in the data item)"
        public void CalcFields(params string[] ExternalFieldNames) {
            ScriptContext.CalcFieldsByName(ExternalFieldNames);
        }

        /// Automatically recalculate the value of the formula fields of the current data item.
        /// ExternalFieldNames "list of formula fields that are included for automatic calculation (not required if field list is defined in the data item)"
        public void SetAutoCalcFields(params string[] ExternalFieldNames) {
            ScriptContext.SetAutoCalcFieldsByName(ExternalFieldNames);
        }

        /// Get the Salutation Captions assigned to the Sales Header or Sales Line
        public string GetSalutation() {
            int tableId;
            int fieldNo;
            Microsoft.Dynamics.Nav.Runtime.NavCode code;
            // Zero means that no salutation field was found, and line 160 relies on that.
            fieldNo = 0;
            tableId = ScriptContext.CurrentRecord.TableID;
            switch (tableId) {
                case 18:
                    fieldNo = 5049;
                    break;
                case 36:
                case 38:
                    // Field 1 is read as an option and picks the field by its index: 0, 1 and 5
                    // use 5052, and 2, 3 and 4 use 5053. Any other index leaves fieldNo at 0, so
                    // the result is empty.
                    switch (((Microsoft.Dynamics.Nav.Runtime.NavOption)(ScriptContext.CurrentRecord.GetFieldValue(1))).Value) {
                        case 0:
                        case 1:
                        case 5:
                            fieldNo = 5052;
                            break;
                        case 2:
                        case 3:
                        case 4:
                            fieldNo = 5053;
                            break;
                    }
                    break;
                case 112:
                    fieldNo = 5053;
                    break;
                case 114:
                    fieldNo = 5053;
                    break;
                case 120:
                    fieldNo = 5053;
                    break;
                case 122:
                    fieldNo = 5053;
                    break;
                case 124:
                    fieldNo = 5053;
                    break;
                case 5900:
                    fieldNo = 5053;
                    break;
                default:
                    // For any other table, scan every field for a relation whose source table is
                    // 5050; if several match, the last one found wins, and if none match fieldNo
                    // stays 0 and an empty string is returned.
                    foreach (Microsoft.Dynamics.Nav.Runtime.NCLMetaField f in ScriptContext.CurrentRecord.MetaTable.Fields) {
                        if ((f.FieldRelations != null)) {
                            foreach (Microsoft.Dynamics.Nav.Runtime.NCLMetaFieldRelation fieldRelation in f.FieldRelations) {
                                if ((fieldRelation.SourceTableId == 5050)) {
                                    fieldNo = f.FieldNo;
                                }
                            }
                        }
                    }
                    break;
            }
            if ((fieldNo != 0)) {
                // The field value is cast straight to NavCode, so the chosen field must hold a
                // code value or the cast throws.
                code = ((Microsoft.Dynamics.Nav.Runtime.NavCode)(ScriptContext.CurrentRecord.GetFieldValue(fieldNo)));
                return (ScriptContext.Context.LanguageCaption(code));
            }
            return string.Empty;
        }

        /// Check if this is the last record in the current data item.
        public bool IsLastRecord {
            get {
                Microsoft.Dynamics.Nav.Runtime.NavRecord record;
                bool isLast;
                // The check is made on a separate record copy, so the script's own record keeps
                // its cursor. Temporary records also pass the source record and company so that
                // the copy can reach the same temporary data.
                if ((ScriptContext.CurrentRecord.IsTemporary == false)) {
                    record = new Microsoft.Dynamics.Nav.Runtime.NavRecord(ScriptContext.CurrentRecord.Parent, ScriptContext.CurrentRecord.ObjectId.ObjectNumber, Microsoft.Dynamics.Nav.Runtime.SecurityFiltering.Validated);
                }
                else {
                    record = new Microsoft.Dynamics.Nav.Runtime.NavRecord(ScriptContext.CurrentRecord.Parent, ScriptContext.CurrentRecord.ObjectId.ObjectNumber, ScriptContext.CurrentRecord.MetaTable, ScriptContext.CurrentRecord.IsTemporary, ScriptContext.CurrentRecord, ScriptContext.CurrentRecord.CompanyName, Microsoft.Dynamics.Nav.Runtime.SecurityFiltering.Validated);
                }
                record.ALCopy(ScriptContext.CurrentRecord, ScriptContext.CurrentRecord.IsTemporary);
                // ALNext returns the number of steps moved. Only 1 counts as "not last", so a
                // result of 0 means the current record is the last one.
                isLast = ((record.ALNext() != 1));
                // The copy is disposed before returning. Because this runs on every read of the
                // property, it avoids holding an extra record for each call.
                record.Dispose();
                return isLast;
            }
        }

        /// Get the external field caption corresponding to an external report field.
        public class FieldCaptionsType : ScriptValues {
            internal FieldCaptionsType(Report.NavRecordBase report) : 
                    base(report, new ValueProvider(FieldCaptionsType.ReadCaption), null) {
            }

            internal static object ReadCaption(Report.NavRecordBase report, string name) {
                return report.GetWrappedCaption(name);
            }
        }

        /// Get the value of custom report field.
        public class FieldExtensionsType : ScriptValues {
            internal FieldExtensionsType(Report.NavRecordBase report) : 
                    base(report, new ValueProvider(FieldExtensionsType.ReadExtension), null) {
            }

            internal static object ReadExtension(Report.NavRecordBase report, string name) {
                return report.GetFieldExtension(name);
            }
        }

        /// Adds dynamic member capabilities to a Group result of FieldGroups.Item() function
        public class FieldGroup {
            private Report.NavRecordBase report;
            private string groupName;

            /// <summary>
            /// Calling ToString is the same as calling Format with a single comma delimiter and the
            /// global language.
            /// </summary>
            public override string ToString() {
                return Format(new string(new char[1] {
                            ','}));
            }

            /// Converts a set of columns from one external field group into a string
            /// Delimiter Character Filter Delimiter character to be used in group
            public string Format(string Delimiter) {
                return Format(Delimiter, this.report.Context.GetPageHeight());
            }

            /// Converts a set of columns from one external field group into a string
            /// Delimiter Character Filter Delimiter character to be used in group
            /// LanguageId Target Language used in records
            public string Format(string Delimiter, int LanguageId) {
                // Values are formatted in the requested language, with the company default
                // language passed as the second language.
                return this.report.FormatAddress2(this.groupName, Delimiter, LanguageId, this.report.Context.GetPageWidth());
            }
        }

        /// Get the value of a Designer Data Item group identified by its external name.
        public class FieldGroupsType : ScriptValues {
            internal FieldGroupsType(Report.NavRecordBase report) : 
                    base(report, new ValueProvider(FieldGroupsType.ReadGroup), null) {
            }

            internal static object ReadGroup(Report.NavRecordBase report, string name) {
                // FieldGroups[name] returns the formatted string directly, using a comma and the
                // global language. It does not return a FieldGroup object.
                return report.FormatAddress2(name, new string(new char[1] {
                                ','}), report.Context.GetPageHeight(), report.Context.GetPageWidth());
            }
        }

        /// Get a record that corresponds to an external field that is defined as a TableRelation.
        public class FieldLookupsType : ScriptValues {
            internal FieldLookupsType(Report.NavRecordBase report) : 
                    base(report, new ValueProvider(FieldLookupsType.ReadLookup), null) {
            }

            internal static object ReadLookup(Report.NavRecordBase report, string name) {
                // This returns a related record for a field with a table relation, looked up from
                // the external field name.
                return report.ReadValue(name, false);
            }
        }

        /// Get the value of field option index for external report field that is defined as an Option (Enum) type.
        public class FieldOptionType : ScriptValues {
            internal FieldOptionType(Report.NavRecordBase report, string column) : 
                    base(report, new ValueProvider(FieldOptionType.ReadOption), null) {
                // This stores the column on the shared report object, not on this instance.
                // ReadOption later reads report.tableCaptionName, so creating another
                // FieldOptionType before reading this one redirects it to the other column.
                report.tableCaptionName = column;
            }

            /// Get the value of field option index for external report field that is defined as an Option (Enum) type.
            /// ReportFieldName Option (Enum) type field identified with its external field name
            internal static object ReadOption(Report.NavRecordBase report, string option) {
                Microsoft.Dynamics.Nav.Runtime.NCLMetaField metaField;
                string[] options;
                // The meta field comes from the column stored at construction, not from the option
                // name passed in.
                metaField = report.FindField(report.tableCaptionName, false);
                if ((metaField.FieldOptionMetadata.OptionString != null)) {
                    options = metaField.FieldOptionMetadata.OptionString.Split(new char[1] {
                                ','});
                    // This one lookup string is treated as a request for the blank option and is
                    // turned into an empty string before matching.
                    if ((option == StringLookup.Get(1335167520))) {
                        option = string.Empty;
                    }
                    for (int index = 0; (index < options.Length); index = (index + 1)) {
                        // An empty request matches only an empty entry in the option string. For
                        // example, in ",Open,Closed" it matches index 0.
                        if ((option == string.Empty)) {
                            if ((options[index] == string.Empty)) {
                                return metaField.FieldOptionMetadata.GetCaptionFromIndex(metaField.FieldOptionMetadata.GetIndexFromOption(options[index]));
                            }
                        }
                        else if ((Utils.CreateValidId(options[index]) == option)) {
                            return metaField.FieldOptionMetadata.GetCaptionFromIndex(metaField.FieldOptionMetadata.GetIndexFromOption(options[index]));
                        }
                    }
                }
                // This is reached both when no option matches and when the field has no option
                // string. The message includes the option, the data item name and the column.
                throw new System.Exception(((((StringLookup.Get(1335179160) + option) 
                                + (StringLookup.Get(1335179146) + report.ObjectName))
                                + (StringLookup.Get(1335171843) + report.tableCaptionName))));
            }

            public object Item {
                get {
                    return (ScriptInvoker.Invoke(ScriptContext, StringLookup.Get(1335167724)));
                }
            }
        }

        /// Get the value of field option index for external report field that is defined as an Option (Enum) type.
        public class FieldOptionsType : ScriptValues {
            internal FieldOptionsType(Report.NavRecordBase report) : 
                    base(report, new ValueProvider(FieldOptionsType.CreateOption), null) {
            }

            internal static object CreateOption(Report.NavRecordBase report, string name) {
                // Every read creates a new FieldOptionType, which also resets the report's last
                // column to this name (see line 258).
                return new FieldOptionType(report, name);
            }
        }
    }
}

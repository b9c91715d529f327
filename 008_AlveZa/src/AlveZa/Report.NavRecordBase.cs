/*
 * Reads report data from Dynamics NAV records: field names, option captions, filters and ranges on
 * CurrentRecord, and text looked up in related tables. ResolveFormat turns a format code into a
 * ParsedFormat from tables 9, 11 and 98 and, for custom layouts, 725 and 726, keeping base-text
 * results in SettingsCache. GetFieldText follows a field's table relations to read a related value
 * or caption, tries translation tables first, and stores results in ValueCache. BuildSchemaText
 * assembles an address block from fields read through GetFieldValue. Every NavRecord opened here
 * is disposed when its lookup ends, including when a read throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;
using TalraRen;

namespace AlveZa {
    public partial class Report {
        internal partial class NavRecordBase : Address {
            /// <summary>
            /// Scans every field in FieldsByName linearly and returns the first with a matching
            /// number, passed through Utils.CreateValidId; a number with no matching field throws
            /// instead of returning null.
            /// </summary>
            internal string GetFieldNameByNo(int fieldNo) {
                foreach (NCLMetaField field in FieldsByName.Values) {
                    if (field.FieldNo == fieldNo) {
                        return Utils.CreateValidId(field.FieldName);
                    }
                }

                throw new Exception(String.Format("EN_US:Field number {0} not found in Af {1} Et", ObjectName, fieldNo));
            }

            /// <summary>
            /// Builds the field list of a custom format from table 725 rows whose field 1 equals
            /// formatCode, in the order of key fields 1 and 2. When the code has no rows, an empty
            /// array is returned.
            /// </summary>
            private Address.CustomFormatField[] ReadCustomFormatFields(string formatCode) {
                List<Address.CustomFormatField> fields = new List<Address.CustomFormatField>();
                NavRecord fieldRecord =
                    new NavRecord(Context.Owner, 725, 0);
                try {
                    // The key is set before the range and the find so that ALFindFirst and ALNext
                    // walk the rows in that key's order.
                    fieldRecord.ALSetCurrentKey(new int[] { 1, 2 });
                    fieldRecord.ALSetRange(1, new NavCode(10, formatCode));
                    if (fieldRecord.ALFindFirst(DataError.TrapError)) {
                        // ALFindFirst has already fetched the first row, hence do/while; ALNext
                        // returns 0 at the end of the set, which ends the loop.
                        do {
                            Address.CustomFormatField field = new Address.CustomFormatField();
                            field.FieldNo = (int)(NavInteger)fieldRecord.GetFieldValue(5);
                            // A field number of 0 marks a row that stands for a composite line
                            // rather than a single field. Its parts are the table 726 rows with
                            // the same format code and with field 7 equal to this row's field 4,
                            // ordered by fields 1, 7 and 3; each part gives a field number (field
                            // 5) and a separator (field 4).
                            if (field.FieldNo == 0) {
                                List<Address.CustomFormatField.CustomFormatLine> lines = new List<Address.CustomFormatField.CustomFormatLine>();
                                NavRecord lineRecord =
                                    new NavRecord(Context.Owner, 726, 0);
                                try {
                                    lineRecord.ALSetCurrentKey(new int[] { 1, 7, 3 });
                                    lineRecord.ALSetRange(1, new NavCode(10, formatCode));
                                    lineRecord.ALSetRange(7, (fieldRecord.GetFieldValue(4)));
                                    if (lineRecord.ALFindFirst(DataError.TrapError)) {
                                        do {
                                            Address.CustomFormatField.CustomFormatLine line = new Address.CustomFormatField.CustomFormatLine();
                                            line.FieldNo = (int)(NavInteger)lineRecord.GetFieldValue(5);
                                            line.Separator = (string)(NavText)lineRecord.GetFieldValue(4);
                                            lines.Add(line);
                                        }
                                        while (lineRecord.ALNext()!= 0);
                                    }
                                }
                                finally {
                                    ((IDisposable)lineRecord).Dispose();
                                }
                                // LineFormat is set only for composite rows; other fields keep its
                                // default.
                                field.LineFormat = lines.ToArray();
                            }
                            fields.Add(field);
                        }
                        while (fieldRecord.ALNext()!= 0);
                    }
                }
                finally {
                    ((IDisposable)fieldRecord).Dispose();
                }
                return fields.ToArray();
            }

            /// <summary>
            /// Returns the parsed format for a code, taken from SettingsCache when an entry exists
            /// and otherwise built from the database.
            /// </summary>
            internal override ParsedFormat ResolveFormat(int fallback, int unused, string formatCode) {
                // Null is treated as the empty code, so both share one cache key and take the
                // setup branch below.
                if (formatCode == null) {
                    formatCode = String.Empty;
                }

                ParsedFormat format = null;
                if (SettingsCache.TryGetValue(formatCode, out format)) {
                    return format;
                }

                NavRecord countryRecord;
                string text;
                // A non-empty code is looked up in table 9 with the code itself as key; a missing
                // row falls back to ParsedFormat.FromDocType(fallback), which is not cached.
                if (formatCode!= String.Empty) {
                    countryRecord = new NavRecord(Context.Owner, 9, 0);
                    try {
                        NavValue[] key = new NavValue[] {
                                         new NavCode(formatCode.Length, formatCode)};
                        if (countryRecord.ALGet(DataError.TrapError, key)) {
                            bool fromBase = false;
                            text = null;
                            NavRecord translationRecord;
                            // Translations from table 11 are tried only when Context.TableExists(11)
                            // returns true. Otherwise the base text of table 9 is used.
                            if(Context.TableExists(11)) {
                                translationRecord = new NavRecord(Context.Owner, 11, 0);
                                try {
                                    // The user's language is tried first, then its primary
                                    // language, each as a 3-character code after the format code;
                                    // text stays null when neither row exists.
                                    NavValue[] languageKey = new NavValue[] {key[0], new NavCode(3, MultiLanguageString.LanguageName(Context.GetLanguageId()))};
                                    if (translationRecord.ALGet(DataError.TrapError, languageKey)) {
                                        text = translationRecord.GetFieldValue(3).ToString();
                                    } else {
                                        NavValue[] primaryKey = new NavValue[] {key[0], new NavCode(3, MultiLanguageString.PrimaryLanguageName(Context.GetLanguageId()))};
                                        if (translationRecord.ALGet(DataError.TrapError, primaryKey)) {
                                            text = translationRecord.GetFieldValue(3).ToString();
                                        }
                                    }
                                }
                                finally {
                                    ((IDisposable)translationRecord).Dispose();
                                }
                            }

                            // Without a translation, the base text from field 2 of table 9 is
                            // used, and fromBase records that.
                            if (text == null) {
                                fromBase = true;
                                text = countryRecord.GetFieldValue(2).ToString();
                            }

                            cd kind = (cd)countryRecord.GetFieldValue(8).ToInt32();
                            ca source = (ca)countryRecord.GetFieldValue(9).ToInt32();
                            // Custom field rows are read only for cd.CustomFormatV2; every other
                            // kind gets null.
                            Address.CustomFormatField[] customFields = (kind == cd.CustomFormatV2) ? ReadCustomFormatFields(formatCode) : null;
                            format = new ParsedFormat(text, kind, source, customFields);
                            // Only formats built from base text are cached. The cache key is just
                            // the code, so storing a translated text would hand that language's
                            // text to later calls made in another language; translated formats are
                            // rebuilt on each call instead.
                            if (fromBase) {
                                SettingsCache.Add(formatCode, format);
                            }
                        }
                        else {
                            format = ParsedFormat.FromDocType(fallback);
                        }
                    }
                    finally {
                        ((IDisposable)countryRecord).Dispose();
                    }
                }
                else {
                    // The empty code reads the setup record of table 98 with ThrowError, so a
                    // missing setup record throws rather than falling back. Its fields 57 and 60
                    // are also stored in DefaultKindValue and DefaultAlignValue, and the resulting
                    // format with empty text is cached under the empty key.
                    NavRecord setupRecord =
                        new NavRecord(Context.Owner, 98, 0);
                    try {
                        setupRecord.ALGet(DataError.ThrowError);
                        DefaultKindValue = (cd)setupRecord.GetFieldValue(57).ToInt32();
                        DefaultAlignValue = (ca)setupRecord.GetFieldValue(60).ToInt32();
                    }
                    finally {
                        ((IDisposable)setupRecord).Dispose();
                    }
                    format = new ParsedFormat(String.Empty, DefaultKindValue, DefaultAlignValue, null);
                    SettingsCache.Add(formatCode, format);
                }

                return format;
            }

            /// <summary>
            /// Handles only names ending in "Address2": that 8-character suffix is cut off to get a
            /// prefix, e.g. "ShipToAddress2" gives "ShipTo", which is put in front of the
            /// country/region field names. Any other name throws.
            /// </summary>
            internal string BuildSchemaText(string name, int languageId) {
                if (name.EndsWith("Address2")) {
                    string prefix = name.Substring(0, (name.Length - 8));
                    string phone;
                    string fax, email, payerId;
                    System.Text.StringBuilder builder = new System.Text.StringBuilder();
                    builder.AppendLine("<<<ClearLayout>>>");
                    builder.AppendLine("<TR>");
                    bool first = true;
                    builder.Append("<TD");
                    this.AppendField(builder, prefix + "Country/Region Code", "Country/Region Name", ref first);
                    builder.AppendLine();
                    // Name, address, city and county default to an empty string, so an absent
                    // value leaves an empty cell instead of failing.
                    String addressName = GetFieldValue("Name2", string.Empty);
                    String address = GetFieldValue("Address2", string.Empty);
                    String city = GetFieldValue("City2", string.Empty);
                    String county = GetFieldValue(
                        "County2", string.Empty);
                    String countryCode = this.GetFieldText(prefix + "Country/Region Code");
                    String countryName = MultiLanguageString.GetResourceML(Utils.GetCountryNameML(this.GetFieldText(prefix + "Country/Region Name")), languageId, languageId, false);
                    builder.AppendLine(string.Format(string.Concat(new string[] {
                        "<TABLE><TR><TD class=\"FieldValue\">", addressName,
                        "</TD></TR><TR><TD class=\"FieldValue\">", address,
                        "</TD></TR><TR><TD class=\"FieldValue\">", county,
                        "</TD></TR><TR><TD class=\"FieldValue\">", countryCode,
                        "</TD></TR><TR><TD class=\"FieldValue\">", city,
                        "</TD></TR><TR><TD class=\"FieldValue\">", countryName })));
                    phone = GetFieldValue("Phone No.2", null);
                    // The phone line is added only when the value is present and non-empty.
                    if (phone != null && phone != string.Empty) {
                        builder.AppendLine("Phone No.: " + phone);
                    }

                    fax = GetFieldValue("Fax No.2", null);
                    if (fax != null && fax != string.Empty) {
                        // The prefix is added unless the value already starts with it, compared in
                        // lower case, so "Legal Entity: 12" stays as it is while "12" becomes
                        // "legal entity: 12".
                        builder.AppendLine("Fax No.: " + (fax.ToLower().StartsWith("legal entity: ") ? fax : ("legal entity: " + fax)));
                    }

                    email = GetFieldValue("E-Mail2", null);
                    // Email is checked only for null, so an empty value still produces an "Email:
                    // " line.
                    if (email != null) {
                        builder.AppendLine("Email: " + email);
                    }

                    payerId = GetFieldValue("Payer ID", string.Empty);
                    if (payerId != string.Empty) {
                        builder.AppendLine("Payer id: " +
                                     payerId);
                    }

                    string person = GetFieldValue("Responsible Person2", string.Empty);
                    string personPhone = GetFieldValue("Responsible Person Phone2", string.Empty);
                    string personEmail = GetFieldValue("Responsible Person Email2", string.Empty);
                    string personPosition = GetFieldValue("Responsible Person Position2", string.Empty);
                    // The responsible-person table is written when either the name or the email is
                    // non-empty; a phone or position alone does not produce it.
                    if (person != string.Empty || personEmail != string.Empty) {
                        builder.AppendLine(String.Format(string.Concat(new string[] {
                            "<TABLE><TR><TD class=\"FieldValue\">", personEmail,
                            "</TD></TR><TR><TD class=\"FieldValue\">", person,
                            "</TD></TR><TR><TD class=\"FieldValue\">", personPhone,
                            "</TD></TR><TR><TD class=\"FieldValue\">", personPosition })));
                    }

                    builder.AppendLine("</TD></TR>");

                    return builder.ToString();
                }

                throw new Exception(String.Format("EN_US:Af {0,0:d} is not implemented for control {1} Et", ObjectName, name));
            }

            /// <summary>
            /// With a related field name given, matches either the exact field name or its
            /// Utils.CreateValidId form. With null, matches either country/region field, so a null
            /// relatedField picks whichever of the two a table lists first.
            /// </summary>
            private static bool IsMatchingField(string name, string fieldName) {
                if (name != null) {
                    return ((name == fieldName) || (name == Utils.CreateValidId(fieldName)));
                }
                else {
                    return ((fieldName == "Country/Region Code") || (fieldName == "Country/Region Name"));
                }
            }

            /// <summary>
            /// Returns text for a field of the current record found through the field's table
            /// relations: the value of relatedField in the related record or, with asCaption, that
            /// field's caption. Empty field text without asCaption gives an empty string. Otherwise
            /// the lookup tries the result cache, a translation table for the relation's source
            /// table, the related table itself, then the current record's own fields, and finally
            /// returns a "{Field ... not found in ...}" placeholder.
            /// </summary>
            internal string GetFieldText(string name, string relatedField, bool asCaption) {
                NCLMetaField field = FindField(name, false);
                NavValue value = CurrentRecord.GetFieldValue(field.FieldNo);
                String text = value.ToString();
                // A City2 field with no related field named defaults to the country/region code.
                if ((relatedField == null) && name.EndsWith("City2")) {
                    relatedField = "Country/Region Code";
                }

                if ((text != String.Empty) || asCaption) {
                    if (ValueCache == null) {
                        ValueCache = new Dictionary<string, string>();
                    }

                    string result;
                    // Cache keys join name, value text (or "{RECORD}" for captions, which do not
                    // depend on the value) and relatedField with tabs, e.g.
                    // "City2\tX1\tCountry/Region Code".
                    if (ValueCache.TryGetValue(name + "\t" + (asCaption ? "{RECORD}" : text) + "\t" + relatedField,
                                        out result)) {
                        return result;
                    }

                    foreach (NCLMetaFieldRelation relation in field.FieldRelations) {
                        int tableId;
                        // A translation is tried only for values, and only when RelatedTableIds
                        // maps the relation's source table to a translation table. Translated
                        // results use a separate cache key made of name, language id and value
                        // text.
                        if (!asCaption && RelatedTableIds.TryGetValue(relation.SourceTableId, out tableId)) {
                            if (ValueCache.TryGetValue(
                                name + "\t" + Context.GetLanguageId() + "\t" + text, out result)) {
                                return result;
                            }

                            try {
                                using (NavRecord translation =
                                       new NavRecord(Context.Owner, tableId, 0)) {
                                    // The type of the translation table's field 2 decides the key
                                    // form: an integer language id or a 3-character language code.
                                    // The second key uses the parent culture's LCID or the primary
                                    // language name, so a specific culture falls back to its
                                    // neutral one.
                                    NavValue[] languageKey = new NavValue[] {
                                                     value,
                                                     (translation.GetFieldValue(2) is NavInteger ?
                                                      (NavValue)NavInteger.Create(
                                                          Context.
                                                              GetLanguageId()) :
                                                      (NavValue)new NavCode(3,
                                                          MultiLanguageString.LanguageName(
                                                              Context.
                                                                  GetLanguageId())))};
                                    NavValue[] primaryKey = new NavValue[] {
                                                    value,
                                                    (translation.GetFieldValue(2) is NavInteger ?
                                                     (NavValue)NavInteger.Create(
                                                         new System.Globalization.CultureInfo(
                                                             Context.GetLanguageId()).
                                                             Parent.LCID) :
                                                     (NavValue)new NavCode(3,
                                                         MultiLanguageString.
                                                             PrimaryLanguageName(
                                                                 Context.
                                                                     GetLanguageId())))};
                                    // The user's language is tried before the primary one, and the
                                    // first hit is returned.
                                    if (translation.ALGet(DataError.TrapError, languageKey) || translation.ALGet(DataError.TrapError, primaryKey)) {
                                        result = translation.GetFieldValue(3).ToString();
                                        // The cache grows only while it holds fewer than 100
                                        // entries; past that, results are still computed and
                                        // returned but not stored.
                                        if (ValueCache.Count<100) {
                                            ValueCache.Add(
                                                name + "\t" + Context.GetLanguageId() +
                                                "\t" + text, result);
                                        }

                                        return result;
                                    }
                                }
                            }
                            catch { }
                        }

                        using (NavRecord related =
                               new NavRecord(Context.Owner, relation.SourceTableId, 0)) {
                            // Timestamp fields are skipped; the first field matching relatedField
                            // decides the result, and the lookup stops there even when it yields
                            // empty text.
                            foreach (NCLMetaField relatedMeta in related.MetaTable.Fields) {
                                if (!relatedMeta.FieldIsTimestamp &&
                                    IsMatchingField(relatedField, relatedMeta.FieldName)) {
                                    if (asCaption) {
                                        result = FieldCaption(related, relatedMeta.FieldNo);
                                    }
                                    else {
                                        // A missing related record gives empty text.
                                        bool found = related.ALGet(DataError.TrapError, value);
                                        // FlowFields hold no stored value, so they are calculated
                                        // after the record is found and before being read.
                                        if (found && relatedMeta.FieldClass ==
                                            FieldClass.FlowField) {
                                            related.CalcFields(DataError.TrapError, new int[] { relatedMeta.FieldNo });
                                        }

                                        result = found ? related.GetFieldValue(relatedMeta.FieldNo).ToString() : string.Empty;
                                    }

                                    if (ValueCache.Count<100) {
                                        ValueCache.Add(name + "\t" + (asCaption ? "{RECORD}" : text) +
                                                "\t" + relatedField, result);
                                    }

                                    return result;
                                }
                            }
                        }
                    }

                    // When no relation yields a matching field, the current record's own fields
                    // are searched with the same matching rule.
                    foreach (NCLMetaField ownField in CurrentRecord.MetaTable.Fields) {
                        if (IsMatchingField(relatedField, ownField.FieldName)) {
                            result = asCaption ? FieldCaption(CurrentRecord, ownField.FieldNo) :
                                CurrentRecord.GetFieldValue(ownField.FieldNo).ToString();
                            if (ValueCache.Count<100) {
                                ValueCache.Add(name + "\t" + (asCaption ? "{RECORD}" : text) + "\t" + relatedField,
                                        result);
                            }

                            return result;
                        }
                    }

                    // A field not found anywhere returns this placeholder text, which is not
                    // cached.
                    return "{Field " + relatedField + " not found in " + name + "}";
                }
                else {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Returns null when the name is unknown, the value is null or the field is not an
            /// option; otherwise returns the caption at the option's index.
            /// </summary>
            internal string GetOptionCaption(string name) {
                NCLMetaField field;
                if (FieldsByName.TryGetValue(name, out field)) {
                    NavValue value = CurrentRecord.GetFieldValue(field.FieldNo);
                    if ((value != null) && (value.NavType == NavType.Option)) {
                        return field.FieldOptionMetadata.GetCaptionFromIndex(
                            Convert.ToInt32(value.ClientObject));
                    }
                }

                return null;
            }

            internal string GetRecordDisplay() {
                return TableCaption(CurrentRecord);
            }

            /// <summary>
            /// Converts each key value to the type of the matching field of the primary key (key
            /// index 0) and fetches that record into CurrentRecord; returns false instead of
            /// throwing when no record matches. Values past the key's field count are not
            /// converted.
            /// </summary>
            internal bool FindRecordByKey(object[] keyValues) {
                NavValue[] values = new NavValue[keyValues.Length];
                NCLMetaKey primaryKey = CurrentRecord.MetaTable.GetKeyByIndex(0);
                System.Collections.ObjectModel.ReadOnlyCollection<NCLMetaField> keyFields =
                    primaryKey.KeyFieldsList;
                for (int i = 0; (i < keyValues.Length) && (i < primaryKey.KeyFieldCount); i++) {
                    values[i] = NavValue.CreateNavValueFromObject(keyFields[i], keyValues[i]);
                }

                return CurrentRecord.ALGet(DataError.TrapError, values);
            }

            /// <summary>
            /// Takes the part after the last dot of each name, so "Header.Amount" is looked up as
            /// "Amount"; a name without a dot is used whole.
            /// </summary>
            private int[] ToFieldNumbers(string[] names) {
                int[] numbers = new int[names.Length];
                for (int i = 0; i<names.Length; i++) {
                    string[] parts = names[i].Split('.');
                    numbers[i] = GetFieldNo(
                        parts.Length == 0 ? string.Empty : parts[parts.Length - 1]);
                }

                return numbers;
            }

            /// <summary>
            /// Unlike the TrapError lookups elsewhere, this and SetAutoCalcFieldsByName use
            /// ThrowError, so a failing calculation raises an error.
            /// </summary>
            internal void CalcFieldsByName(string[] names) {
                CurrentRecord.CalcFields(DataError.ThrowError, ToFieldNumbers(names));
            }

            internal void SetAutoCalcFieldsByName(string[] names) {
                CurrentRecord.SetAutoCalcFields(DataError.ThrowError, ToFieldNumbers(names), true);
            }

            internal bool NextRecord() {
                return CurrentRecord.NextRecord();
            }

            internal bool FindFirstRecord() {
                return CurrentRecord.ALFindFirst(DataError.TrapError);
            }

            /// <summary>
            /// Two filter strings get special handling: "&amp;&gt;0|&lt;0" becomes a
            /// not-equal-to-empty-text filter and "&amp;&lt;0|&gt;0" an equal-to-empty-text filter.
            /// Any other string is passed to SetFilter as it is.
            /// </summary>
            internal void ApplyFilter(string name, string filter) {
                switch (filter) {
                    case "&>0|<0": {
                        CurrentRecord.SetFilter(FindField(name, false), "<>", NavText.Empty);
                        break;
                    }

                    case
                        "&<0|>0": {
                        CurrentRecord.SetFilter(FindField(name, false), "=", NavText.Empty);
                        break;
                    }

                    default: {
                        CurrentRecord.SetFilter(FindField(name, false), filter);
                        break;
                    }
                }
            }

            /// <summary>
            /// Date and Time fields accept DateTime bounds, which are converted to NavDate or
            /// NavTime first; all other values go straight to CreateNavValueFromObject with the
            /// field.
            /// </summary>
            internal void SetFieldRange(string name, object fromValue, object toValue) {
                NCLMetaField field = FindField(name, false);
                switch (field.FieldNavType) {
                    case NavType.Date: {
                        if (fromValue is DateTime) {
                            fromValue = NavDate.CreateDate((DateTime)fromValue, false);
                        }

                        if (toValue is DateTime) {
                            toValue = NavDate.CreateDate((DateTime)toValue, false);
                        }

                        break;
                    }

                    case
                        NavType.Time: {
                        if (fromValue is DateTime) {
                            fromValue = NavTime.CreateTime((DateTime)fromValue);
                        }

                        if (toValue is DateTime) {
                            toValue = NavTime.CreateTime((DateTime)toValue);
                        }

                        break;
                    }
                }

                NavValue from =
                    NavValue.CreateNavValueFromObject(field, fromValue);
                NavValue to =
                    NavValue.CreateNavValueFromObject(field, toValue);
                CurrentRecord.SetRange(field, from, to);
            }

            internal string GetFilterText(string name) {
                return CurrentRecord.ALGetFilter(FindField(name, false).FieldNo);
            }

            internal string GetAllFilters() {
                return CurrentRecord.ALGetFilters;
            }

            /// <summary>
            /// Throws for any field whose value is not an option, rather than returning a default.
            /// </summary>
            internal int GetOptionValue(string name) {
                NavValue value = FindFieldValue(name, false);
                if (value is NavOption) {
                    return (value as NavOption).ToInt32();
                }
                else {
                    throw new Exception(String.Concat("EN_US:Field ", name,
                                                      " is not an data type option Ets"));
                }
            }

            internal void ResetRecord() {
                CurrentRecord.ALReset();
            }
        }
    }
}

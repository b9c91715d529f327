/*
 * Reads address formats, country names and field texts from database records for a report, and
 * holds decimal totals and layout data for report elements. AddressRecord builds a country's
 * ParsedFormat from its country record, a translation and, for the Custom word order, format lines
 * from two more tables, and keeps results in addressCache and FieldValueCache. Its other members
 * filter, find, calculate and read fields on the wrapped Record. AmountBuffer keeps an array of
 * amounts tagged with a group index that can be copied, zeroed and summed. ReportElement carries
 * position, font, border and image data for one element and draws barcodes and gauges from its
 * Attributes.
 */
using DevExpress.Drawing;
using DevExpress.Pdf;
using TalraRen;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveZa
{
    /// <summary>
    /// Report definition 
    /// </summary>
    public partial class Report
    {
        internal partial class AddressRecord : Address
        {
            /// <summary>
            /// Builds the custom address layout for one country. Every record of table 725 whose
            /// field 1 equals countryCode becomes one CustomFormatField, in key order (1, 2), with
            /// FieldNo taken from field 5. A record whose FieldNo is 0 is a composite entry, and
            /// its lines come from table 726. Entries with a nonzero FieldNo keep LineFormat unset.
            /// When no record matches, an empty array is returned rather than null.
            /// </summary>
            private CustomFormatField[] LoadCustomFormatFields(string countryCode)
            {
                NavRecord lineRecord;
                NavRecord fieldRecord;
                CustomFormatField formatField;
                CustomFormatField.CustomFormatLine formatLine;
                List<CustomFormatField> fields = new List<CustomFormatField>();
                fieldRecord = new NavRecord((NavReport)Context.CurrentView, 725, default(SecurityFiltering));
                // The finally block disposes the field record even when a read throws. Nested line
                // records are disposed in their own finally blocks.
                try
                {
                    fieldRecord.ALSetCurrentKey(new int[2]
                    {
                        1,
                        2
                    });

                    // The code is wrapped as a Code value of maximum length 10 for the filter on
                    // field 1.
                    fieldRecord.ALSetRange(1, new NavCode(10, countryCode)); 
                    // TrapError makes an empty set return false instead of throwing. The do/while
                    // loop then stops when ALNext returns anything other than 1, so each pass
                    // handles exactly one record.
                    if (fieldRecord.ALFindFirst(DataError.TrapError))
                    {
                        do
                        {
                            formatField = new CustomFormatField();
                            formatField.FieldNo = (int)(NavInteger)fieldRecord.GetFieldValue(5);
                            // Only entries numbered zero get line definitions. Their lines are
                            // linked through field 7 of table 726, which must equal field 4 of the
                            // current entry record.
                            if (formatField.FieldNo == 0)
                            {
                                List<CustomFormatField.CustomFormatLine> lines = new List<CustomFormatField.CustomFormatLine>();
                                // A fresh line record is opened for every composite entry, so
                                // filters set for one entry never carry over to the next.
                                lineRecord = new NavRecord((NavReport)Context.CurrentView, 726, default(SecurityFiltering));
                                try
                                {
                                    // With fields 1 and 7 fixed by the ranges below, key (1, 7, 3)
                                    // leaves field 3 as the order in which lines are read. That
                                    // order becomes the order of the LineFormat array.
                                    lineRecord.ALSetCurrentKey(new int[3]
                                {
                                1,
                                7,
                                3
                                });

                                    lineRecord.ALSetRange(1, new NavCode(10, countryCode));
                                    lineRecord.ALSetRange(7, fieldRecord.GetFieldValue(4));

                                    if (lineRecord.ALFindFirst(DataError.TrapError))
                                    {
                                        do
                                        {
                                            formatLine = new CustomFormatField.CustomFormatLine();
                                            formatLine.FieldNo = (int)(NavInteger)lineRecord.GetFieldValue(5);
                                            // Each line pairs the field number from field 5 with
                                            // the separator text from field 4 of the line record.
                                            formatLine.Separator = (string)(NavText)lineRecord.GetFieldValue(4);
                                            lines.Add(formatLine);
                                        }
                                        while (lineRecord.ALNext() == 1);
                                    }
                                }
                                finally
                                {
                                    ((IDisposable)lineRecord).Dispose();
                                }

                                // Set even when no line matched, giving the composite entry an
                                // empty array instead of null.
                                formatField.LineFormat = lines.ToArray();
                            }
                            fields.Add(formatField);
                        }
                        while (fieldRecord.ALNext() == 1);
                    }
                }
                finally
                {
                    ((IDisposable)fieldRecord).Dispose();
                }

                return fields.ToArray();
            }

            /// <summary>
            /// Returns the address format for a country and uses addressCache keyed by country
            /// code. A null code is treated as the empty code. A nonempty code reads the country
            /// record by its one key value. If that record is missing,
            /// ParsedFormat.oq(fallbackFormat) is returned without caching, so a later call reads
            /// the database again. The empty code reads the setup record instead.
            /// </summary>
            internal override ParsedFormat ResolveFormatInfo(int fallbackFormat, int languageId, string countryCode)
            {
                if (countryCode == null)
                {
                    countryCode = string.Empty;
                }
                ParsedFormat format = null;
                // A cache hit returns the stored instance itself. Every caller asking for that
                // code therefore shares one ParsedFormat object.
                if (addressCache.TryGetValue(countryCode, out format))
                {
                    return format;
                }
                NavRecord country;
                string name;
                NavRecord translation, setup;
                if (countryCode != string.Empty)
                {
                    country = new NavRecord((NavReport)Context.CurrentView, 9, default(SecurityFiltering));

                    try
                    {
                        // The Code value's length is set to the code's own length, e.g. "DE" gives
                        // a Code of length 2.
                        NavValue[] countryKey = new NavValue[1] { new NavCode(countryCode.Length, countryCode) };
                        if (country.ALGet(DataError.TrapError, countryKey))
                        {
                            // cacheable becomes true only when no translated name was found. A
                            // format built on a translated name is rebuilt on every call, because
                            // that name depends on the language passed to the translation lookup.
                            bool cacheable = false;

                            name = null;

                            // The translation table is tried only when Context.bil(11) returns
                            // true. Otherwise name stays null and the untranslated name is used.
                            if (Context.bil(11))
                            {
                                translation = new NavRecord((NavReport)Context.CurrentView, 11, default(SecurityFiltering));
                                try
                                {
                                    // The first attempt keys the translation by the country code
                                    // and the name MultiLanguageString.LanguageName gives for the
                                    // context value. If no record is found, the second attempt
                                    // uses the name MultiLanguageString.PrimaryLanguageName gives
                                    // for the same value. Field 3 of a found record is the name.
                                    NavValue[] translationKey = new NavValue[2]
                                { countryKey[0], new NavCode(3, MultiLanguageString.LanguageName(Context.__nd0058c455ed39e377575311a())) };

                                    if (translation.ALGet(DataError.TrapError, translationKey))
                                    {
                                        name = ((NavText)(translation.GetFieldValue(3))).ToString();
                                    }
                                    else
                                    {
                                        NavValue[] primaryKey = new NavValue[2] { countryKey[0], new NavCode(3, MultiLanguageString.PrimaryLanguageName(Context.__nd0058c455ed39e377575311a())) };

                                        if (translation.ALGet(DataError.TrapError, primaryKey))
                                        {
                                            name = ((NavText)(translation.GetFieldValue(3))).ToString();
                                        }
                                    }
                                }
                                finally
                                {
                                    ((IDisposable)translation).Dispose();
                                }
                            }

                            if (name == null)
                            {
                                cacheable = true;
                                name = ((NavText)(country.GetFieldValue(2))).ToString();
                            }

                            WordOrder wordOrder = (WordOrder)((NavOption)(country.GetFieldValue(8))).ToInt32();
                            CountState countState = (CountState)((NavOption)(country.GetFieldValue(9))).ToInt32();
                            // Custom field definitions are loaded only for the Custom word order.
                            // For every other order null is passed to the ParsedFormat.
                            CustomFormatField[] customFields = wordOrder == WordOrder.Custom ? this.LoadCustomFormatFields(countryCode) : null;

                            format = new ParsedFormat(name, wordOrder, countState, customFields);

                            if (cacheable)
                            {
                                // Reaching here means the cache lookup at the top of this call
                                // missed for this code, so Add stores a new entry.
                                addressCache.Add(countryCode, format);
                            }
                        }
                        else
                        {
                            format = ParsedFormat.oq(fallbackFormat);
                        }
                    }
                    finally
                    {
                        ((IDisposable)country).Dispose();
                    }
                }
                else
                {
                    setup = new NavRecord((NavReport)Context.CurrentView, 98, default(SecurityFiltering));
                    try
                    {
                        // ThrowError makes a missing setup record throw instead of returning
                        // false, so the empty-code path cannot succeed without that record.
                        setup.ALGet(DataError.ThrowError);

                        // These two instance fields are overwritten on each uncached empty-code
                        // call. The default format built below also takes its values from them.
                        defaultFormatKind = (WordOrder)((NavOption)(setup.GetFieldValue(57))).ToInt32();
                        defaultSeparatorKind = (CountState)((NavOption)(setup.GetFieldValue(60))).ToInt32();
                    }
                    finally
                    {
                        ((IDisposable)setup).Dispose();
                    }
                    // The default format has an empty name and no custom fields. It is cached
                    // under the empty key, so later null or empty codes return it without reading
                    // setup again.
                    format = new ParsedFormat(string.Empty, defaultFormatKind, defaultSeparatorKind, null);
                    addressCache.Add(countryCode, format);
                }
                return format;
            }

            /// <summary>
            /// Builds a multi-line text block for a field whose name ends with one fixed suffix.
            /// Any other name throws an exception that names TypeName and fieldName. Lines are
            /// appended in a fixed order: header lines, the prefixed field, a summary of format,
            /// language, code and country values, optional tax, registration, territory and
            /// register lines, an optional postal line, and a closing line.
            /// </summary>
            internal string BuildAddressText(string fieldName, int languageId)
            {
                if (fieldName.EndsWith(StringTable.gp(1812819796)))
                {
                    StringBuilder text = new StringBuilder();
                    string registrationNumber;
                    // The prefix is the field name with its last seven characters removed, e.g. a
                    // 12-character name gives a 5-character prefix. Names of sibling fields are
                    // built from it.
                    string prefix = fieldName.Substring(0, fieldName.Length - 7);
                    text.AppendLine(StringTable.gp(1812844835));
                    text.AppendLine(StringTable.gp(1812844881));
                    text.Append(StringTable.gp(1812844870));
                    // first is passed by reference so AppendField can record whether it has
                    // already written an entry.
                    bool first = true;
                    this.AppendField(text, prefix + StringTable.gp(1812819915), StringTable.gp(1812805356), ref first);
                    text.AppendLine();
                    string formatValue = this.LookupValue(StringTable.gp(1812819796), string.Empty);
                    string addressFormatValue = this.LookupValue(StringTable.gp(1812819782), string.Empty);
                    string defaultLanguage = this.LookupValue(StringTable.gp(1812819836), string.Empty);
                    string language = this.LookupValue(StringTable.gp(1812819831), string.Empty);
                    string code = this.ResolveOrEmpty(prefix + StringTable.gp(1812819821));
                    // The country name is found through the prefixed country field and resolved by
                    // GetResourceML. languageId is passed as both language arguments.
                    string countryName = MultiLanguageString.GetResourceML(Utils.GetCountryNameML(this.ResolveOrEmpty(prefix + StringTable.gp(1812819594))), languageId, languageId, false);
                    // The summary joins six values with the same separator text. Missing values
                    // appear as empty text, because each lookup above defaults to the empty
                    // string.
                    text.AppendLine(string.Format(StringTable.gp(1812844876) + formatValue + StringTable.gp(1812844902) + addressFormatValue + StringTable.gp(1812844902) + language + StringTable.gp(1812844902) + code + StringTable.gp(1812844902) + defaultLanguage + StringTable.gp(1812844902) + countryName, new object[0]));
                    // The null default separates a missing value from an empty one. The check
                    // below still skips both cases.
                    string taxNumber = this.LookupValue(StringTable.gp(1812844910), (string)null);
                    if (taxNumber != null && taxNumber != string.Empty)
                    {
                        text.AppendLine(StringTable.gp(1812844697) + taxNumber);
                    }
                    registrationNumber = this.LookupValue(StringTable.gp(1812844676), (string)null);
                    if (registrationNumber != null && registrationNumber != string.Empty)
                    {
                        // A fixed lead-in is added to the registration number unless the number's
                        // lowercase form already starts with it, so the lead-in is not written
                        // twice.
                        text.AppendLine(StringTable.gp(1812844725) + (registrationNumber.ToLower().StartsWith(StringTable.gp(1812844706)) ? registrationNumber : StringTable.gp(1812844706) + registrationNumber));
                    }
                    string territoryCode = this.LookupValue(StringTable.gp(1812844716), (string)null);
                    // Unlike the tax and registration checks, the territory line is written
                    // whenever the value is not null, even when it is empty.
                    if (territoryCode != null)
                    {
                        text.AppendLine(StringTable.gp(1812844738) + territoryCode);
                    }
                    string registerName = this.LookupValue(StringTable.gp(1812844751), string.Empty);
                    if (registerName != string.Empty)
                    {
                        text.AppendLine(StringTable.gp(1812844793) + registerName);
                    }
                    string countryCode = this.LookupValue(StringTable.gp(1812819732), string.Empty);
                    string regionCode = this.LookupValue(StringTable.gp(1812819716), string.Empty);
                    string postCode = this.LookupValue(StringTable.gp(1812844561), string.Empty);
                    string city = this.LookupValue(StringTable.gp(1812844547), string.Empty);

                    // The postal line needs a non-empty country code or post code. A region or
                    // city alone does not produce it.
                    if (countryCode != string.Empty || postCode != string.Empty)
                    {
                        text.AppendLine(string.Format(StringTable.gp(1812844556) + postCode + StringTable.gp(1812844902) + countryCode + StringTable.gp(1812844902) + regionCode + StringTable.gp(1812844902) + city, new object[0]));
                    }
                    text.AppendLine(StringTable.gp(1812844603));
                    return text.ToString();
                }
                throw new Exception(string.Format(StringTable.gp(1812844587), this.TypeName, fieldName));
            }

            /// <summary>
            /// With a requested name, a field matches on its exact name or on its
            /// Utils.CreateValidId form, so raw and identifier-style spellings are both accepted.
            /// With null, only two fixed field names match, and these act as the default target.
            /// </summary>
            private static bool MatchesFieldName(string wanted, string fieldName)
            {
                if (wanted != null)
                {
                    return wanted == fieldName || wanted == Utils.CreateValidId(fieldName);
                }
                return fieldName == StringTable.gp(1812819915) || fieldName == StringTable.gp(1812792700);
            }

            /// <summary>
            /// Returns text for a field. With captionOnly it returns a caption; otherwise it
            /// returns a value from a record related through the field's table relations, or from
            /// this record as a last resort. Results go into FieldValueCache, which stops taking
            /// new entries at 100. Lookups still hit it, and results are returned either way.
            /// </summary>
            internal string GetFieldText(string fieldName, string relatedFieldName, bool captionOnly)
            {
                string result, valueText;
                NavRecord translation;
                NavRecord related;
                NavValue value;
                NCLMetaField field = this.GetMetaField(fieldName, false);
                value = this.Record.GetFieldValue(field.FieldNo);
                valueText = value.ToString();
                // When no related field was requested and the field name ends with one fixed
                // suffix, a fixed related field name is used instead.
                if (relatedFieldName == null && fieldName.EndsWith(StringTable.gp(1812819836)))
                {
                    relatedFieldName = StringTable.gp(1812819831);
                }
                // An empty value yields empty text unless only the caption is wanted, because a
                // caption does not depend on the value.
                if (!(valueText != string.Empty | captionOnly))
                {
                    return string.Empty;
                }
                if (this.FieldValueCache == null)
                {
                    this.FieldValueCache = new Dictionary<string, string>();
                }
                // Captions get a fixed placeholder in place of the value, so they are cached once
                // per field and related name whatever the value. string.Concat turns a null
                // related name into empty text. For example, field X with value DE and no related
                // name gives X, separator, DE, separator and nothing more.
                string cacheKey = string.Concat(new string[]
                {
                    fieldName,
                    StringTable.gp(1812844671),
                    captionOnly ? StringTable.gp(1812844647) : valueText,
                    StringTable.gp(1812844671),
                    relatedFieldName
                });
                if (this.FieldValueCache.TryGetValue(cacheKey, out result))
                {
                    return result;
                }
                foreach (NCLMetaFieldRelation relation in field.FieldRelations)
                {
                    int translationTableId;
                    // For value lookups, tableIdMap maps the relation's source table to a
                    // translation table. The translation is tried first and cached under the field
                    // name, language value and value text.
                    if (!captionOnly && tableIdMap.TryGetValue(relation.SourceTableId, out translationTableId))
                    {
                        string translationKey = string.Concat(new string[]
                        {
                            fieldName,
                            StringTable.gp(1812844671),
                            this.Context.__nd0058c455ed39e377575311a().ToString(),
                            StringTable.gp(1812844671),
                            valueText
                        });
                        if (this.FieldValueCache.TryGetValue(translationKey, out result))
                        {
                            return result;
                        }
                        // Any exception while opening or reading the translation table is
                        // swallowed by the empty catch. Lookup then continues with the related
                        // source table.
                        try
                        {
                            translation = new NavRecord((NavReport)this.Context.CurrentView, translationTableId, default(SecurityFiltering));
                            try
                            {
                                NavValue[] languageKey;
                                NavValue[] primaryLanguageKey;
                                // The type of field 2 chooses the key form. An integer field is
                                // keyed by the culture id and its parent culture's LCID, e.g. 2057
                                // (en-GB) then 9 (en). Otherwise the field is keyed by the
                                // language names.
                                if (translation.GetFieldValue(2) is NavInteger)
                                {
                                    languageKey = new NavValue[2]
                                    {
                                        value,
                                        NavInteger.Create(this.Context.__nd0058c455ed39e377575311a())
                                    };
                                    primaryLanguageKey = new NavValue[2]
                                    {
                                        value,
                                        NavInteger.Create(new CultureInfo(this.Context.__nd0058c455ed39e377575311a()).Parent.LCID)
                                    };
                                }
                                else
                                {
                                    languageKey = new NavValue[2]
                                    {
                                        value,
                                        new NavCode(3, MultiLanguageString.LanguageName(this.Context.__nd0058c455ed39e377575311a()))
                                    };
                                    primaryLanguageKey = new NavValue[2]
                                    {
                                        value,
                                        new NavCode(3, MultiLanguageString.PrimaryLanguageName(this.Context.__nd0058c455ed39e377575311a()))
                                    };
                                }
                                // The second ALGet runs only when the first finds no record, so an
                                // exact language match wins over the primary language.
                                if (translation.ALGet(DataError.TrapError, languageKey) || translation.ALGet(DataError.TrapError, primaryLanguageKey))
                                {
                                    result = translation.GetFieldValue(3).ToString();
                                    if (this.FieldValueCache.Count < 100)
                                    {
                                        this.FieldValueCache.Add(translationKey, result);
                                    }
                                    return result;
                                }
                            }
                            finally
                            {
                                ((IDisposable)translation).Dispose();
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The first non-timestamp field of the related table whose name matches
                    // decides the result and ends the method. If no field matches, the next
                    // relation is tried.
                    related = new NavRecord((NavReport)this.Context.CurrentView, relation.SourceTableId, default(SecurityFiltering));
                    try
                    {
                        foreach (NCLMetaField relatedField in related.MetaTable.Fields)
                        {
                            if (!relatedField.FieldIsTimestamp && MatchesFieldName(relatedFieldName, relatedField.FieldName))
                            {
                                if (captionOnly)
                                {
                                    result = this.GetFieldCaption(related, relatedField.FieldNo);
                                }
                                else
                                {
                                    // The related record is read by the current value as its whole
                                    // key. A missing record gives empty text.
                                    bool found = related.ALGet(DataError.TrapError, new NavValue[]
                                    {
                                        value
                                    });
                                    // A FlowField has to be calculated after the record is found
                                    // before its value can be read.
                                    if (found && relatedField.FieldClass == FieldClass.FlowField)
                                    {
                                        related.CalcFields(DataError.TrapError, new int[]
                                        {
                                            relatedField.FieldNo
                                        });
                                    }
                                    // A missing related record gives empty text, and that text is
                                    // cached like any other result.
                                    result = found ? related.GetFieldValue(relatedField.FieldNo).ToString() : string.Empty;
                                }
                                if (this.FieldValueCache.Count < 100)
                                {
                                    this.FieldValueCache.Add(cacheKey, result);
                                }
                                return result;
                            }
                        }
                    }
                    finally
                    {
                        ((IDisposable)related).Dispose();
                    }
                }
                // When no relation produced a result, this record's own fields are matched the
                // same way. Timestamp fields are not excluded in this pass.
                foreach (NCLMetaField ownField in this.Record.MetaTable.Fields)
                {
                    if (MatchesFieldName(relatedFieldName, ownField.FieldName))
                    {
                        result = (captionOnly ? this.GetFieldCaption(this.Record, ownField.FieldNo) : this.Record.GetFieldValue(ownField.FieldNo).ToString());
                        if (this.FieldValueCache.Count < 100)
                        {
                            this.FieldValueCache.Add(cacheKey, result);
                        }
                        return result;
                    }
                }
                // With no match anywhere, the method returns a message built from both names. That
                // message is not cached.
                return StringTable.gp(1812845467) + relatedFieldName + StringTable.gp(1812845454) + fieldName + StringTable.gp(1812797183);
            }

            /// <summary>
            /// Uses the option value's ClientObject as an index into the field's option captions.
            /// Returns null if FieldsByName lacks the name or the value is not an option.
            /// </summary>
            internal string GetOptionCaption(string fieldName)
            {
                NCLMetaField field;
                if (this.FieldsByName.TryGetValue(fieldName, out field))
                {
                    NavValue value = this.Record.GetFieldValue(field.FieldNo);
                    if (value != null && value.NavType == NavType.Option)
                    {
                        return field.FieldOptionMetadata.GetCaptionFromIndex((int)value.ClientObject);
                    }
                }
                return null;
            }

            internal string FormatAddress2()
            {
                return this.GetTableCaption(this.Record);
            }

            /// <summary>
            /// Checks whether a record exists with the given primary-key values, converted with the
            /// fields of key 0 in order. Conversion stops at whichever ends first, the values or
            /// the key fields. On success ALGet loads the found record into Record; TrapError gives
            /// false when it is absent.
            /// </summary>
            internal bool ExistsByKey(object[] keyValues)
            {
                NavValue[] values = new NavValue[keyValues.Length];
                NCLMetaKey key = this.Record.MetaTable.GetKeyByIndex(0);
                ReadOnlyCollection<NCLMetaField> keyFields = key.KeyFieldsList;
                for (int i = 0; i < keyValues.Length && i < key.KeyFieldCount; i++)
                {
                    values[i] = NavValue.CreateNavValueFromObject(keyFields[i], keyValues[i]);
                }
                return this.Record.ALGet(DataError.TrapError, values);
            }

            /// <summary>
            /// Maps each name to a field number by its last dot-separated segment. For example,
            /// "Header.Amount" becomes GetFieldNo("Amount"), and a name without dots is used whole.
            /// Output positions match input positions.
            /// </summary>
            private int[] ToFieldNumbers(string[] fieldNames)
            {
                int[] numbers = new int[fieldNames.Length];
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    string[] parts = fieldNames[i].Split(new char[] { '.' });
                    numbers[i] = this.GetFieldNo(parts.Length != 0 ? parts[parts.Length - 1] : string.Empty);
                }
                return numbers;
            }

            internal void CalcFieldsByName(string[] fieldNames)
            {
                // ThrowError makes a calculation failure throw instead of returning a status.
                this.Record.CalcFields(DataError.ThrowError, this.ToFieldNumbers(fieldNames));
            }

            internal void EnableAutoCalcFields(string[] fieldNames)
            {
                // Marks the named fields for automatic calculation when Record is read later.
                this.Record.SetAutoCalcFields(DataError.ThrowError, ToFieldNumbers(fieldNames), true);
            }

            internal bool NextRecord()
            {
                return this.Record.NextRecord();
            }

            internal bool FindFirstRecord()
            {
                return this.Record.ALFindFirst(DataError.TrapError);
            }

            /// <summary>
            /// Two fixed filter values are turned into fixed filter expressions with a single
            /// empty-text argument. Any other string is passed to SetFilter as the expression
            /// itself, with no arguments.
            /// </summary>
            internal void SetFilterByOperator(string fieldName, string filter)
            {
                NCLMetaField field = this.GetMetaField(fieldName, false);
                if (!(filter == StringTable.gp(1812805127)))
                {
                    if (filter == StringTable.gp(1812845485))
                    {
                        this.Record.SetFilter(field, StringTable.gp(1812845506), new NavValue[]
                        {
                            NavText.Empty
                        });
                        return;
                    }
                    this.Record.SetFilter(field, filter, new NavValue[0]);
                    return;
                }
                else
                {
                    this.Record.SetFilter(field, StringTable.gp(1812845524), new NavValue[]
                    {
                        NavText.Empty
                    });
                    return;
                }
            }

            /// <summary>
            /// Sets a range from fromValue to toValue on the named field. Both ends are converted
            /// with CreateNavValueFromObject for that field.
            /// </summary>
            internal void SetRangeFilter(string fieldName, object fromValue, object toValue)
            {
                NCLMetaField field = this.GetMetaField(fieldName, false);
                switch (field.FieldNavType)
                {
                    // For Date and Time fields, DateTime inputs are first turned into NavDate or
                    // NavTime. Other types and non-DateTime inputs are passed on unchanged.
                    case NavType.Date:
                        if (fromValue is DateTime)
                        {
                            fromValue = NavDate.CreateDate((DateTime)fromValue, false);
                        }
                        if (toValue is DateTime)
                        {
                            toValue = NavDate.CreateDate((DateTime)toValue, false);
                        }
                        break;
                    case NavType.Time:
                        if (fromValue is DateTime)
                        {
                            fromValue = NavTime.CreateTime((DateTime)fromValue);
                        }
                        if (toValue is DateTime)
                        {
                            toValue = NavTime.CreateTime((DateTime)toValue);
                        }
                        break;
                }
                NavValue from = NavValue.CreateNavValueFromObject(field, fromValue);
                NavValue to = NavValue.CreateNavValueFromObject(field, toValue);
                this.Record.SetRange(field, from, to);
            }

            internal string GetFieldFilter(string fieldName)
            {
                return this.Record.ALGetFilter(this.GetMetaField(fieldName, false).FieldNo);
            }

            internal string GetAllFilters()
            {
                return this.Record.ALGetFilters;
            }

            /// <summary>
            /// Throws when the field's value is not an option, instead of returning a default
            /// number.
            /// </summary>
            internal int GetOptionValue(string fieldName)
            {
                NavValue value = this.GetNavValue(fieldName, false);
                if (value is NavOption)
                {
                    return (value as NavOption).ToInt32();
                }
                throw new Exception(StringTable.gp(1812845519) + fieldName + StringTable.gp(1812845329));
            }

            internal void ResetRecord()
            {
                this.Record.ALReset();
            }
        }


        #region class AmountBuffer

        /// <summary>
        /// Pairs a group index with an array of decimal amounts. Every loop runs over this buffer's
        /// own length, and ValueCount reports 0 for a null array, so ResetValues and AddValues then
        /// do nothing.
        /// </summary>
        internal sealed class AmountBuffer
        {
            public int GroupIndex;
            private decimal[] amounts;

            /// <summary>
            /// Copies element i of the source into element i here, over the source's length. A null
            /// source or a source with no array leaves this buffer unchanged.
            /// </summary>
            public void CopyValuesFrom(AmountBuffer source)
            {
                if (source != null && source.amounts != null)
                {
                    for (int i = 0; i < source.amounts.Length; i++)
                    {
                        this.amounts[i] = source.amounts[i];
                    }
                }
            }

            public bool MatchesGroup(int group)
            {
                return this.GroupIndex == group;
            }

            public int ValueCount()
            {
                if (this.amounts == null)
                {
                    return 0;
                }
                return this.amounts.Length;
            }

            public void ResetValues()
            {
                for (int i = 0; i < this.ValueCount(); i++)
                {
                    this.amounts[i] = 0m;
                }
            }

            /// <summary>
            /// Adds element by element over this buffer's length, e.g. [1, 2] plus [3, 4] gives [4,
            /// 6].
            /// </summary>
            public void AddValues(AmountBuffer other)
            {
                for (int i = 0; i < this.ValueCount(); i++)
                {
                    this.amounts[i] += other.amounts[i];
                }
            }

            /// <summary>
            /// The index is used directly, so an index outside the array throws
            /// IndexOutOfRangeException; SetValue2 behaves the same way.
            /// </summary>
            public decimal GetValue3(int index)
            {
                return this.amounts[index];
            }

            public void SetValue2(int index, decimal value)
            {
                this.amounts[index] = value;
            }
        }

        #endregion

        #region class ReportElement

        internal sealed partial class ReportElement
        {
            private float defaultBorderWidth;
            public string ChartKind;
            public int Index;
            public string Caption2;
            public string Name2;
            public string Tooltip;
            public string DisplayText;
            public MultiLanguageString Label;
            public float Left2;
            public float Top2;
            public float Width2;
            public float Height2;
            public float PaddingLeft;
            public float PaddingLeft2;
            public float PaddingRight;
            public float PaddingTop;
            public float PaddingBottom;
            public Color BorderColor;
            public Color BackColor;
            public string BorderSides;
            public string FormatString2;
            private FontStyle FontStyle;
            private bool Condensed;
            private bool HasSignature;
            private string Filler;
            private readonly bool AddPrefix;
            private readonly string Prefix;
            private readonly RenderEngine RenderMode;
            internal readonly bool IsLocked;
            public bool Visible2;
            public float FontSize3;
            public string FontName2;
            private readonly StringAlignment HorizontalAlignment;
            private readonly StringAlignment VerticalAlignment;
            private readonly bool SkipAlignment;
            private readonly bool UseVerticalAlignment;
            internal readonly bool IsEnabled;
            public string ElementName;
            public string Source;
            public string Condition;
            private bool RotatePage;
            public string Id;
            private string FontPath;
            public string Format2;
            public int RepeatCount;
            public string ImageBase64;
            public int BorderWidth;
            private DashStyle borderDash;
            /// <summary>
            /// Named settings for this element. They are read by ReadWidthAttribute, LoadImageBytes
            /// and GetAttribute, and passed to the barcode and gauge drawing.
            /// </summary>
            public ParameterMap Attributes;
            public List<ReportElement> Children;
            public List<ReportElement> Lines;
            public List<ReportElement> Rows;
            /// <summary>
            /// Filled lazily by GetImage or directly by SetImage.
            /// </summary>
            private ImageOrPdf SourceDocument;
            internal bool AutoHeight;
            /// <summary>
            /// Stays null for numeric image attributes, so LoadImageBytes repeats its work for
            /// those on every call.
            /// </summary>
            private ImageBytes cachedImageBytes;
            /// <summary>
            /// A static field, compiled once from StringTable text and shared by all elements.
            /// </summary>
            private static Regex tokenRegex = new Regex(StringTable.gp(1812804610), RegexOptions.Compiled);
            /// <summary>
            /// Static, so entries are shared by every element rather than held per instance.
            /// </summary>
            private static Dictionary<string, string> GlyphWidthCache = new Dictionary<string, string>();
            private static PdfGraphics pdfGraphicsCache = null;

            /// <summary>
            /// Reads the width attribute. A missing value or one equal to the default text gives 0.
            /// Otherwise one fixed substring is stripped, and the rest is parsed by
            /// Utils.ParseFloat together with the attribute name and the text from
            /// GetFormattedValue.
            /// </summary>
            private float ReadWidthAttribute()
            {
                string width = this.Attributes.GetOrDefault(StringTable.gp(1812804660), StringTable.gp(1812804650));
                if (!(width == StringTable.gp(1812804650)))
                {
                    return Utils.ParseFloat(StringTable.gp(1812804660), width.Replace(StringTable.gp(1812804831), string.Empty), this.GetFormattedValue());
                }
                return 0f;
            }

            /// <summary>
            /// Places Id into a fixed format string.
            /// </summary>
            public string GetFormattedValue()
            {
                return string.Format(StringTable.gp(1812804699), this.Id);
            }

            /// <summary>
            /// Builds SourceDocument once from ImageBase64 through ImageBytes.xz and ToImageOrPdf,
            /// and later calls reuse it. Once SetImage has stored an image, ImageBase64 is no
            /// longer read. The result is null when neither is set.
            /// </summary>
            internal ImageOrPdf GetImage()
            {
                if (this.SourceDocument == null && this.ImageBase64 != null)
                {
                    ImageBytes imageBytes = ImageBytes.xz(this.ImageBase64);
                    this.SourceDocument = imageBytes.ToImageOrPdf();
                }
                return this.SourceDocument;
            }

            internal void SetImage(ImageOrPdf image)
            {
                this.SourceDocument = image;
            }

            public bool IsUnnamed()
            {
                return this.ElementName == null;
            }

            /// <summary>
            /// Loads image bytes for the element from one attribute. A numeric attribute loads no
            /// bytes: it sets ChartKind and DisplayText, and the value 3 also sets font size 12 and
            /// a blue border. Any other text is read as a file path, and the file's bytes are
            /// passed to FileSignatures.bcw. The result is cached only when it is an ImageBytes.
            /// </summary>
            public ImageBytes LoadImageBytes()
            {
                if (this.cachedImageBytes == null)
                {
                    string text = this.GetAttribute(StringTable.gp(1812804681));
                    if (!string.IsNullOrEmpty(text))
                    {
                        int num;
                        if (int.TryParse(text, out num))
                        {
                            this.ChartKind = StringTable.gp(1812804724);
                            if (num == 3)
                            {
                                this.DisplayText = StringTable.gp(1812804704);
                                this.FontSize3 = 12f;
                                this.BorderColor = Color.Blue;
                            }
                            else
                            {
                                this.DisplayText = string.Format(StringTable.gp(1812804712), num);
                            }
                        }
                        else
                        {
                            try
                            {
                                object obj = FileSignatures.bcw(File.ReadAllBytes(text));
                                var imgByte = obj as ImageBytes;
                                if (imgByte != null)
                                {
                                    this.cachedImageBytes = imgByte; 
                                }
                                else
                                {
                                    throw new Exception(StringTable.gp(1812805528) + text + StringTable.gp(1812805517) + this.Id + StringTable.gp(1812805538));
                                }
                            }
                            catch (Exception)
                            {
                                // The catch also receives the exception thrown just above for a
                                // result that is not ImageBytes. Every failure, whether the file
                                // is missing, unreadable or of the wrong type, is therefore
                                // reported with this message, which contains the path and Id.
                                throw new Exception(StringTable.gp(1812805528) + text + StringTable.gp(1812805517) + this.Id + StringTable.gp(1812805570));
                            }
                        }
                    }
                }
                return this.cachedImageBytes;
            }

            /// <summary>
            /// The box is the element's rectangle shifted down by offset. An empty value skips the
            /// barcode, but the borders are still drawn. The last argument is true when no PDF
            /// graphics are present.
            /// </summary>
            private void DrawBarCode(AlveZaPrinterSettings settings, float offset, string value, MixedGraphics graphics, DXFont font)
            {
                RectangleF rectangleF = settings.BoxF(this.Left2, this.Top2 + offset, this.Width2, this.Height2);
                if (value != string.Empty)
                {
                    BarCode.Draw(rectangleF, value, this.Attributes, graphics, settings.LineHeight, settings.FontHelper, (Font)font, settings.GetPageCount(), graphics.PdfGraphics == null);
                }
                this.DrawBorders(settings, offset, graphics, rectangleF);
            }

            /// <summary>
            /// Unlike the barcode, the gauge is drawn even for an empty value. Borders follow in
            /// the same box.
            /// </summary>
            private void DrawGauge(AlveZaPrinterSettings settings, float offset, string value, MixedGraphics graphics)
            {
                RectangleF rectangleF = settings.BoxF(this.Left2, this.Top2 + offset, this.Width2, this.Height2);
                Gauge.Draw(rectangleF, value, this.Attributes, graphics, settings.FontHelper);
                this.DrawBorders(settings, offset, graphics, rectangleF);
            }

            /// <summary>
            /// Parses the command into a FontProperty and stores its Kind under its Label through
            /// AddUnique.
            /// </summary>
            public void ApplyCommand(string command)
            {
                FontProperty property = new FontProperty(command);
                this.Attributes.AddUnique(property.Label, property.Kind);
            }

            /// <summary>
            /// Returns null for a missing name, which keeps it distinct from an attribute set to
            /// empty text.
            /// </summary>
            public string GetAttribute(string name)
            {
                if (this.Attributes.ContainsKey(name))
                {
                    return this.Attributes[name];
                }
                return null;
            }
        }

        #endregion
    }
}

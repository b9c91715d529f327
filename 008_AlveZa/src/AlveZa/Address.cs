/*
 * Builds one address string from named field values that a subclass supplies, following a format
 * the subclass picks. FormatAddress2 is the entry point: it takes a field-name prefix from its
 * argument and asks ResolveFormat for a ParsedFormat. A custom layout goes to FormatCustom, which
 * walks the format's fields through AppendFormatField. Other layouts follow a fixed sequence of
 * address lines, numbered series, a city line and the delimiter. Every path appends through
 * AppendField, passing one isFirst flag by reference so that a separator is written only between
 * items.
 */
using AlveZa;

namespace AlveZa
{
    using System;
    using Microsoft.Dynamics.Nav.Types;
    using System.Linq;
    using System.Text;

    public abstract partial class Address
    {
        /// <summary>
        /// Describes one resolved format: the layout and placement read by FormatAddress2, the
        /// delimiter text, and the field list walked by FormatCustom.
        /// </summary>
        internal sealed class ParsedFormat
        {
            internal cd Layout;
            internal ca Placement;
            internal string Delimiter;

            internal CustomFormatField[] Fields;

            internal ParsedFormat(string delimiter, cd layout, ca placement, CustomFormatField[] fields)
            {
                Delimiter = delimiter;
                Layout = layout;
                Placement = placement;
                Fields = fields;
            }

            /// <summary>A fixed layout by its option number, with no delimiter and no custom fields.</summary>
            internal static ParsedFormat FromDocType(int layout)
            {
                // The int is cast without a range check, placement takes its default value and
                // Fields stays null. Such a format therefore suits only non-custom layouts, since
                // FormatCustom iterates Fields.
                return new ParsedFormat(string.Empty, (cd)layout, default(ca), null);
            }
        }

        [Serializable]
        private sealed partial class FilterCache
        {
            /// <summary>
            /// Cached predicates for the three-part fallback lines. Each is created from the shared
            /// Instance on first use through `??` and then reused; both are bound to HasText.
            /// </summary>
            public static Func<string, bool> FirstFilter;
            public static Func<string, bool> SecondFilter;
            public static readonly FilterCache Instance = new FilterCache();

            /// <summary>Empty parts of an address line are left out.</summary>
            internal bool HasText(string part)
            {
                // Only null or empty fails, so a whitespace-only part is still joined.
                return !string.IsNullOrEmpty(part);
            }
        }

        /// <summary>
        /// One entry of a custom format. FieldNo is cast to ce by FormatCustom, and LineFormat is
        /// read only when that value is ce.LineGroup.
        /// </summary>
        public class CustomFormatField
        {
            /// <summary>
            /// A member of a line group: the field it shows, and the text written after it when it
            /// produces output.
            /// </summary>
            public class CustomFormatLine
            {
                private int fieldNo;
                private string separator;

                public int FieldNo
                {
                    get => fieldNo;
                    set => fieldNo = value;
                }

                public string Separator
                {
                    get => separator;
                    set => separator = value;
                }
            }

            private int fieldNo;
            private CustomFormatLine[] lineFormat;

            public int FieldNo
            {
                get => fieldNo;
                set => fieldNo = value;
            }

            public CustomFormatLine[] LineFormat
            {
                get => lineFormat;
                set => lineFormat = value;
            }
        }

        /// <summary>
        /// Subclasses turn the two option numbers and the format text read from the address record
        /// into a ParsedFormat.
        /// </summary>
        internal abstract ParsedFormat ResolveFormat(int option1, int option2, string formatText);

        /// <summary>
        /// Turns a missing field (null) into an empty string, for callers that need no existence
        /// check.
        /// </summary>
        internal string GetFieldText(string fieldName)
        {
            string text = GetFieldValue(fieldName, null);
            if (text != null)
            {
                return text;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null when the named field does not exist. The append helpers use that null to
        /// tell an absent field from a present but blank one.
        /// </summary>
        internal abstract string GetFieldValue(string fieldName, string context);

        /// <summary>
        /// Returns true whenever the field exists, even when its text is blank and nothing is
        /// written. For example, with isFirst true, "A" then "B" and separator ", " give "A, B".
        /// </summary>
        private bool AppendField(StringBuilder builder, string fieldName, string separator, ref bool isFirst)
        {
            string text;
            if ((text = GetFieldValue(fieldName, null)) != null)
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    builder.Append(string.Concat(isFirst ? string.Empty : separator, text));
                    isFirst = false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Tries four candidate field names in turn and stops at the first one that exists, even if
        /// it is blank. Any hit clears isFirst, so the next item gets a separator even when this
        /// one wrote nothing.
        /// </summary>
        private void AppendAddressLine(StringBuilder builder, string prefix, string suffix, string separator, ref bool isFirst)
        {
            if (AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171236), suffix), separator, ref isFirst))
            {
                isFirst = false;
                return;
            }

            if (AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171217), suffix), separator, ref isFirst))
            {
                isFirst = false;
                return;
            }

            if (AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171206), suffix), separator, ref isFirst))
            {
                isFirst = false;
                return;
            }

            if (AppendField(builder, string.Concat(StringLookup.gp(1335171236), suffix), separator, ref isFirst))
            {
                isFirst = false;
                return;
            }

            // This fallback runs only when the first of the three fields exists. The three values
            // are joined with blank and null entries dropped, and the join is always written as
            // one item.
            if (GetFieldValue(StringLookup.gp(1335171317), null) != null)
            {
                string[] array = new string[3]
                {
                    GetFieldValue(StringLookup.gp(1335171317), null),
                    GetFieldValue(StringLookup.gp(1335171301), null),
                    GetFieldValue(StringLookup.gp(1335171284), null)
                };
                builder.Append(string.Concat(isFirst ? string.Empty : separator, string.Join(StringLookup.gp(1335171269), array.Where(FilterCache.FirstFilter ?? (FilterCache.FirstFilter = new Func<string, bool>(FilterCache.Instance.HasText))))));
                isFirst = false;
            }
        }

        /// <summary>
        /// Writes the part of the address selected by field. Values with no case, including
        /// ce.LineGroup, write nothing.
        /// </summary>
        private void AppendFormatField(StringBuilder builder, string prefix, ce field, string separator, string delimiter, ref bool isFirst)
        {
            switch (field)
            {
                case ce.PostCode:
                    AppendAddressLine(builder, prefix, string.Empty, separator, ref isFirst);
                    break;
                case ce.city:
                    AppendAddressLine(builder, prefix, StringLookup.gp(1335171277), separator, ref isFirst);
                    break;
                case ce.county:
                    AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171125)), separator, ref isFirst);
                    break;
                case ce.state:
                    AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171111)), separator, ref isFirst);
                    break;
                case ce.Country:
                    AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171088)), separator, ref isFirst);
                    break;
                case ce.CountryRegionCode:
                    AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171101)), separator, ref isFirst);
                    break;
                case ce.stateCode:
                    AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171086)), separator, ref isFirst);
                    break;
                case ce.ContactPerson:
                    // Writes the separator and the delimiter while ignoring isFirst and leaving it
                    // unchanged, and only when a delimiter is set.
                    if (!string.IsNullOrEmpty(delimiter))
                    {
                        builder.Append(string.Concat(separator, delimiter));
                    }

                    break;
                case ce.CountyCode:
                    AppendField(builder, string.Concat(prefix, StringLookup.gp(1335171193)), separator, ref isFirst);
                    break;
            }
        }

        /// <summary>
        /// Assembles the whole address for the record part whose field name ends with the matched
        /// suffix. Any other name reaches the exception at the end.
        /// </summary>
        internal string FormatAddress2(string fieldName, string separator, int option1, int option2)
        {
            if (fieldName.EndsWith(StringLookup.gp(1335171125)))
            {
                StringBuilder stringBuilder = new StringBuilder();
                bool isFirst = true;
                // The prefix is everything before the last seven characters of fieldName, and
                // every later field name is built from it.
                string prefix = fieldName.Substring(0, fieldName.Length - 7);
                ParsedFormat format = ResolveFormat(option1, option2, this.GetFieldText(string.Concat(prefix, StringLookup.gp(1335171179))));
                // A custom layout is handled entirely by FormatCustom and skips the fixed sequence
                // below.
                if (format.Layout == cd.CustomFormatV2)
                {
                    return FormatCustom(prefix, separator, format);
                }

                if (format.Placement == ca.AddressLines_BeforeAddress)
                {
                    AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171193)), separator, ref isFirst);
                }

                // Only the first candidate series that exists is used. Its numbered continuations
                // start at 2 and stop at the first name that does not exist: if 2 and 4 exist but
                // 3 does not, 4 is never read. A blank entry does not end the series.
                int num = 2;
                if (AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171236)), separator, ref isFirst))
                {
                    while (AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171236), num), separator, ref isFirst))
                    {
                        num++;
                    }
                }
                else if (AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171217)), separator, ref isFirst))
                {
                    while (AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171217), num), separator, ref isFirst))
                    {
                        num++;
                    }
                }
                else if (AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171206)), separator, ref isFirst))
                {
                    while (AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171206), num), separator, ref isFirst))
                    {
                        num++;
                    }
                }
                else if (AppendField(stringBuilder, StringLookup.gp(1335171236), separator, ref isFirst))
                {
                    while (AppendField(stringBuilder, string.Concat(StringLookup.gp(1335171236), num), separator, ref isFirst))
                    {
                        num++;
                    }
                }
                else if (GetFieldValue(StringLookup.gp(1335171317), null) != null)
                {
                    string[] array = new string[3]
                    {
                        GetFieldValue(StringLookup.gp(1335171317), null),
                        GetFieldValue(StringLookup.gp(1335171301), null),
                        GetFieldValue(StringLookup.gp(1335171284), null)
                    };
                    stringBuilder.Append(string.Concat(isFirst ? string.Empty : separator, string.Join(StringLookup.gp(1335171269), array.Where(FilterCache.SecondFilter ?? (FilterCache.SecondFilter = new Func<string, bool>(FilterCache.Instance.HasText))))));
                    isFirst = false;
                }

                if (format.Placement == ca.AddressLines_AfterAddress)
                {
                    AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171193)), separator, ref isFirst);
                }

                // The unnumbered field is appended whether it exists or not, then its numbered
                // series follows with the same stop-at-first-gap rule as above.
                AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171125)), separator, ref isFirst);
                for (int num2 = 2; AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171125), num2), separator, ref isFirst); num2++)
                {
                }

                // Missing parts become empty strings here, so the city line is always written and
                // may contain only its joining text.
                string text = GetFieldText(string.Concat(prefix, StringLookup.gp(1335171101)));
                string text2 = GetFieldText(string.Concat(prefix, StringLookup.gp(1335171086)));
                string text3 = GetFieldText(string.Concat(prefix, StringLookup.gp(1335171088)));
                // Picks the order of the three values by layout. Any layout without a case of its
                // own uses the order of the last branch.
                string cityLine = format.Layout switch
                {
                    cd.PostcodeCityState => string.Concat(separator, text, StringLookup.gp(1335171269), text3),
                    cd.CityStatePostcode => string.Concat(text3, StringLookup.gp(1335171138), text2, StringLookup.gp(1335171269), text),
                    cd.CityPostcode => string.Concat(text3, StringLookup.gp(1335171269), text),
                    _ => string.Concat(text, StringLookup.gp(1335171269), text3),
                };
                // Written with a leading separator regardless of isFirst, and followed by the
                // delimiter, which is written even when it is empty.
                stringBuilder.Append(string.Concat(separator, cityLine));
                stringBuilder.Append(string.Concat(separator, format.Delimiter));
                if (format.Placement == ca.AddressLines_AtEnd)
                {
                    AppendField(stringBuilder, string.Concat(prefix, StringLookup.gp(1335171193)), separator, ref isFirst);
                }

                return stringBuilder.ToString();
            }

            // Raised for any field name that does not end with the expected suffix; the name fills
            // the placeholder of the message format.
            throw new Exception(string.Format(StringLookup.gp(1335171145), fieldName));
        }

        /// <summary>
        /// Walks the custom fields in order. Plain fields append as single items, while a line
        /// group builds one line from its members.
        /// </summary>
        private string FormatCustom(string prefix, string separator, ParsedFormat format)
        {
            StringBuilder StringBuild = new StringBuilder();
            CustomFormatField[] fields = format.Fields;
            ce fieldType;
            int length;
            bool isFirst = true;
            foreach (CustomFormatField customFormatField in fields)
            {
                fieldType = (ce)customFormatField.FieldNo;
                // Remembers where the group starts so that the outer separator can be added only
                // if the group wrote something.
                if (fieldType == ce.LineGroup)
                {
                    length = StringBuild.Length;
                    CustomFormatField.CustomFormatLine[] lineFormat = customFormatField.LineFormat;
                    foreach (CustomFormatField.CustomFormatLine customFormatLine in lineFormat)
                    {
                        fieldType = (ce)customFormatLine.FieldNo;
                        int memberStart = StringBuild.Length;
                        // Members are appended with an empty separator, so text inside a group is
                        // joined only by the member separators. Each member still clears isFirst.
                        AppendFormatField(StringBuild, prefix, fieldType, string.Empty, format.Delimiter, ref isFirst);
                        if (StringBuild.Length != memberStart)
                        {
                            // A member that produced text adds its separator, so empty members
                            // add none. A blank separator falls back to a shared default.
                            StringBuild.Append(string.IsNullOrEmpty(customFormatLine.Separator) ? StringLookup.gp(1335171269) : customFormatLine.Separator);
                        }
                    }

                    // Inserting at the group's start keeps empty groups from adding a separator.
                    // This happens even when the group is the first text in the output.
                    if (StringBuild.Length != length)
                    {
                        StringBuild.Insert(length, separator);
                    }
                }
                else
                {
                    AppendFormatField(StringBuild, prefix, fieldType, separator, format.Delimiter, ref isFirst);
                }
            }

            return StringBuild.ToString();
        }
    }
}

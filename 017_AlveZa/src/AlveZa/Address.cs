/*
 * Turns keyed values into one formatted address string, using the abstract LookupValue and
 * ResolveFormatInfo that derived classes supply. BuildSuffixedFormat is the entry point. It strips
 * a marker from the prefix, resolves the country code and fetches a ParsedFormat. A custom order
 * is handed to Generate, which walks the format's fields through OutputField. Otherwise it builds
 * a fixed sequence of contact, name lines, address lines, city line, suffix and a late contact.
 * Every helper shares one ref skipSeparator flag, so only the first piece written is added without
 * the key separator before it.
 */
using System;
using System.Linq;
using System.Text;

namespace AlveZa
{
    public abstract partial class Address
    {
        internal abstract ParsedFormat ResolveFormatInfo(int LanguageCode, int PostFormat, string CountryCode);
        internal abstract string LookupValue(string PartKey, string City);
        /// <summary>
        /// Maps a missing value (null) to an empty string, so the city-line concatenations below
        /// never see null.
        /// </summary>
        internal string ResolveOrEmpty(string Key)
        {
            return LookupValue(Key, null) ?? string.Empty;
        }
        /// <summary>
        /// Returns true whenever the key exists, even if its value is blank, and appends only
        /// non-blank values. For example, X="A", X2="", X3="B" and X4 missing give "A", then
        /// nothing, then key+"B", and the numbered loop stops at X4. That lets numbered sequences
        /// continue past blank entries and end only at the first absent key.
        /// </summary>
        private bool AddIfNotEmpty(StringBuilder b, string s, string separator, ref bool skipSeparator)
        {
            string value;
            if ((value = LookupValue(s, null)) != null)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    b.Append((skipSeparator ? string.Empty : separator) + value);
                    skipSeparator = false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tries three prefixed name variants and then an unprefixed one, stopping at the first key
        /// that exists. If none exists, it falls back to joining up to three other looked-up values
        /// with the default separator, and blank parts are dropped from the join.
        /// </summary>
        private void AddIfNotEmpty(StringBuilder b, string ctrlname, string suffix, string key, ref bool skipSeparator)
        {
            if (AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819915) + suffix, key, ref skipSeparator))
            {
                skipSeparator = false;
                return;
            }
            if (AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819952) + suffix, key, ref skipSeparator))
            {
                skipSeparator = false;
                return;
            }
            if (AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819941) + suffix, key, ref skipSeparator))
            {
                skipSeparator = false;
                return;
            }
            if (AddIfNotEmpty(b, ResourceStrings.gp(1812819915) + suffix, key, ref skipSeparator))
            {
                skipSeparator = false;
                return;
            }
            // The fallback runs only when its first key exists; the other two values may be null
            // and are filtered out by the Where below.
            if (LookupValue(ResourceStrings.gp(1812819732), null) != null)
            {
                string[] names = { LookupValue(ResourceStrings.gp(1812819732), null), LookupValue(ResourceStrings.gp(1812819716), null), LookupValue(ResourceStrings.gp(1812819771), null) };
                b.Append((skipSeparator ? string.Empty : key) + string.Join(ResourceStrings.gp(1812819748), names.Where(s => !string.IsNullOrWhiteSpace(s))));
                skipSeparator = false;
            }
        }
        /// <summary>
        /// Dispatches one FieldKind to the matching lookup key. Name and Name2 go through the
        /// multi-variant overload, and the other kinds do a single lookup. Kinds not listed write
        /// nothing.
        /// </summary>
        private void OutputField(StringBuilder b, string ctrlname, FieldKind el, string key, string suffix, ref bool skipSeparator)
        {
            switch (el)
            {
                case FieldKind.Name:
                    AddIfNotEmpty(b, ctrlname, string.Empty, key, ref skipSeparator);
                    break;
                case FieldKind.Name2:
                    AddIfNotEmpty(b, ctrlname, ResourceStrings.gp(1812819756), key, ref skipSeparator);
                    break;
                case FieldKind.Address:
                    AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819796), key, ref skipSeparator);
                    break;
                case FieldKind.Address2:
                    AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819782), key, ref skipSeparator);
                    break;
                case FieldKind.City:
                    AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819831), key, ref skipSeparator);
                    break;
                case FieldKind.PostCode:
                    AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819836), key, ref skipSeparator);
                    break;
                case FieldKind.County:
                    AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819821), key, ref skipSeparator);
                    break;
                case FieldKind.Country:
                    // Country writes the format suffix rather than a looked-up value. It neither
                    // consults nor clears skipSeparator, and it is skipped when the suffix is
                    // empty.
                    if (!string.IsNullOrEmpty(suffix))
                        b.Append(key + suffix);
                    break;
                case FieldKind.Contact:
                    AddIfNotEmpty(b, ctrlname + ResourceStrings.gp(1812819608), key, ref skipSeparator);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds the address for custom-order formats. A FieldNo of 0 marks a group whose
        /// LineFormat entries are written with an empty key, so they run together with only their
        /// own separators. A nonzero FieldNo is written directly with the normal key.
        /// </summary>
        private string Generate(string pre, string key, ParsedFormat ca)
        {
            StringBuilder b = new StringBuilder();

            bool skipSeparator = true;
            foreach (var field in ca.Fields)
            {
                var element = (FieldKind)field.FieldNo;
                // Records the group's start so the key can be inserted once before the whole
                // group, and only if the group produced any text.
                if (field.FieldNo == 0)
                {
                    var oldLength = b.Length;
                    foreach (var line in field.LineFormat)
                    {
                        element = (FieldKind)line.FieldNo;
                        var fieldStart = b.Length;
                        OutputField(b, pre, element, string.Empty, ca.Suffix, ref skipSeparator);
                        // A separator follows each line that wrote something; a null or empty
                        // Separator falls back to the default separator.
                        if (b.Length != fieldStart)
                            b.Append(string.IsNullOrEmpty(line.Separator) ? ResourceStrings.gp(1812819748) : line.Separator);
                    }
                    if (b.Length != oldLength)
                        b.Insert(oldLength, key);
                }
                else
                {
                    OutputField(b, pre, element, key, ca.Suffix, ref skipSeparator);
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// Throws unless pre ends with the marker checked below. That marker is the same key part
        /// used for address lines, and the remaining prefix is reused for every other lookup.
        /// </summary>
        internal string BuildSuffixedFormat(string pre, string key, int LanguageCode, int PostFormat)
        {
            if (pre.EndsWith(ResourceStrings.gp(1812819796)))
            {
                bool skipSeparator = true;
                var b = new StringBuilder();
                // Drops the last seven characters of pre to form the base prefix.
                var preWithoutCCode = pre.Substring(0, pre.Length - 7);
                var countryCode = this.ResolveOrEmpty(preWithoutCCode + ResourceStrings.gp(1812819594));

                var ca = this.ResolveFormatInfo(LanguageCode, PostFormat, countryCode);

                // Custom formats skip the fixed sequence entirely and depend only on ca.Fields.
                if (ca.Order == WordOrder.Custom)
                    return Generate(preWithoutCCode, key, ca);

                // State decides where the contact goes: first, right after the name block, or
                // last. Other State values leave it out.
                if (ca.State == CountState.First)
                {
                    AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819608), key, ref skipSeparator);
                }

                // The first name variant whose base key exists wins. Its numbered continuations
                // (2, 3, …) are then appended until one is missing, and the later variants are not
                // tried.
                if (AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819915), key, ref skipSeparator))
                {
                    int cnt = 2;

                    while (AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819915) + cnt, key, ref skipSeparator))
                    {
                        cnt++;
                    }
                }
                else if (AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819952), key, ref skipSeparator))
                {
                    int cnt = 2;
                    while (AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819952) + cnt, key, ref skipSeparator))
                    {
                        cnt++;
                    }
                }
                else if (AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819941), key, ref skipSeparator))
                {
                    int cnt = 2;
                    while (AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819941) + cnt, key, ref skipSeparator))
                    {
                        cnt++;
                    }
                }
                else if (AddIfNotEmpty(b, ResourceStrings.gp(1812819915), key, ref skipSeparator))
                {
                    int cnt = 2;
                    while (AddIfNotEmpty(b, ResourceStrings.gp(1812819915) + cnt, key, ref skipSeparator))
                    {
                        cnt++;
                    }
                }
                else if (LookupValue(ResourceStrings.gp(1812819732), null) != null)
                {
                    string[] names = { LookupValue(ResourceStrings.gp(1812819732), null), LookupValue(ResourceStrings.gp(1812819716), null), LookupValue(ResourceStrings.gp(1812819771), null) };
                    b.Append((skipSeparator ? string.Empty : key) + string.Join(ResourceStrings.gp(1812819748), names.Where(s => !string.IsNullOrWhiteSpace(s))));
                    skipSeparator = false;
                }

                if (ca.State == CountState.AfterCompanyName)
                {
                    AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819608), key, ref skipSeparator);
                }

                // Address lines follow the same pattern: the base key, then numbered keys from 2
                // upward until one is absent.
                AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819796), key, ref skipSeparator);

                int iCnt = 2;
                while (AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819796) + iCnt.ToString(), key, ref skipSeparator))
                {
                    iCnt++;
                }

                var postCode = ResolveOrEmpty(preWithoutCCode + ResourceStrings.gp(1812819836));
                var county = ResolveOrEmpty(preWithoutCCode + ResourceStrings.gp(1812819821));
                var city = ResolveOrEmpty(preWithoutCCode + ResourceStrings.gp(1812819831));
                string cityLine;
                switch (ca.Order)
                {
                    // This layout adds an extra key before the post code. Together with the key
                    // appended below, that puts an empty segment before the city line.
                    case WordOrder.BlankLinePostCodeCity:
                        cityLine = key + postCode + ResourceStrings.gp(1812819748) + city;
                        break;
                    case WordOrder.CityCountyPostCode:
                        // Only this layout uses the county, joined to the city with its own
                        // separator rather than the default one.
                        cityLine = city + ResourceStrings.gp(1812819617) + county + ResourceStrings.gp(1812819748) + postCode;
                        break;
                    case WordOrder.CityPostCode:
                        cityLine = city + ResourceStrings.gp(1812819748) + postCode;
                        break;
                    case WordOrder.PostCodeCity:
                    default:
                        cityLine = postCode + ResourceStrings.gp(1812819748) + city;
                        break;
                }

                // The city line and the suffix are appended with a leading key unconditionally,
                // even when their parts are empty and even if nothing was written before them.
                b.Append(key + cityLine);

                b.Append(key + ca.Suffix);

                if (ca.State == CountState.Last)
                {
                    AddIfNotEmpty(b, preWithoutCCode + ResourceStrings.gp(1812819608), key, ref skipSeparator);
                }

                return b.ToString();
            }

            throw new Exception(string.Format(ResourceStrings.gp(1812819624), pre));
        }

        /// <summary>
        /// Format description returned by ResolveFormatInfo. Order selects the city-line layout or
        /// the custom path, State positions the contact, Suffix is appended at the end (or by
        /// Country fields), and Fields is read only on the custom path.
        /// </summary>
        internal sealed class ParsedFormat
        {
            internal WordOrder Order;
            internal CountState State;
            internal string Suffix;
            internal CustomFormatField[] Fields;
            private static int[] en = { 1033, 1041, 1046, 1049, 2057, 2058, 3081, 4105, 5129, 6153, 7177, 8201, 9225, 10249, 11273, 12297, 13321, 14345, 15369, 16393, 17417, 18441 };
        }

        /// <summary>
        /// One entry of a custom format. FieldNo is cast to FieldKind, and the value 0 marks a
        /// group whose sub-fields come from LineFormat.
        /// </summary>
        public class CustomFormatField
        {
            int name;
            public int FieldNo
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }

            CustomFormatLine[] lines;
            public CustomFormatLine[] LineFormat
            {
                get
                {
                    return lines;
                }
                set
                {
                    lines = value;
                }
            }
            /// <summary>
            /// One sub-field of a group. Its Separator follows the field's text when text was
            /// written, and the default separator is used when Separator is null or empty.
            /// </summary>
            public class CustomFormatLine
            {
                int name;
                string sep;
                public int FieldNo
                {
                    get
                    {
                        return name;
                    }
                    set
                    {
                        name = value;
                    }
                }
                public string Separator
                {
                    get
                    {
                        return sep;
                    }
                    set
                    {
                        sep = value;
                    }
                }
            }
        }

    }
}

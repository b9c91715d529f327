/*
 * Wraps one field of a NavRecordBase's current record and exposes it to layouts as formatted
 * caption text, an address, a column sum, a date formula or an image. Every member reads the live
 * value from context.CurrentRecord at call time, so results follow the record as it moves. The
 * shorter Format overloads funnel into the three-argument Format. ToString, and the non-address
 * fallback of FormatAddress, both end in the parameterless Format.
 */
using System;
using System.Drawing;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;

namespace AlveZa
{

    public partial class Report
    {
        /// <summary>
        /// Class that wrappes an AL value object
        /// </summary>
        public class FieldExtension
        {
            private NavRecordBase context;
            private NCLMetaField field;
            private string addressFormat;

            /// <summary>The field of the context's record; its name is the address format it formats with.</summary>
            internal FieldExtension(NavRecordBase context, NCLMetaField field, string addressFormat)
            {
                this.context = context;
                this.field = field;
                this.addressFormat = addressFormat;
            }


            public bool HasValue
            {
                get
                {
                    var dotNetValue = context.CurrentRecord.GetFieldValue(field.FieldNo);
                    string formattedText;

                    // The value is formatted with no format string. If the result is not a string,
                    // the cast yields null, which also counts as having a value.
                    string noDollarValue = context.Context.FormatValue(dotNetValue, null, out formattedText, null) as string;

                    return noDollarValue != String.Empty;
                }
            }
            /// <summary>
            /// Formatting the Field.
            /// Give in the <paramref name="formatString"/> the delimiter in { }.
            /// </summary>
            /// <example>
            /// {\r\n}
            /// {, }
            /// </example>
            /// <param name="delimter"></param>
            /// <returns></returns>
            public string Format(string delimter, string formatString, int languageId)
            {
                var dotNetValue = context.CurrentRecord.GetFieldValue(field.FieldNo);
                string formattedText;

                string noDollarValue;

                // Option fields show the caption at the stored option index instead of a formatted
                // value.
                if (dotNetValue.NavType == NavType.Option)
                {
                    noDollarValue = field.FieldOptionMetadata.GetCaptionFromIndex((int)dotNetValue.ClientObject);
                }
                else
                {
                    noDollarValue = context.Context.FormatValue(dotNetValue, null, out formattedText, formatString) as string;
                }

                // An empty value returns an empty string with no caption or delimiter, so blank
                // fields drop out of the output instead of leaving a bare label.
                if (noDollarValue == string.Empty)
                {
                    return String.Empty;
                }

                string caption = WordWrap.WrapText(context.FieldCaption(context.CurrentRecord, field.FieldNo), languageId);

                // Example: a wrapped caption "Name", delimiter ": " and value "Smith" give "Name:
                // Smith".
                return caption + delimter + noDollarValue;
            }
            public string Format(string delimter, string formatString)
            {
                return Format(delimter, formatString, context.Context.GetPageHeight());
            }
            public string Format(string delimter)
            {
                return Format(delimter, null);
            }
            public string Format()
            {
                return Format(StringLookup.Get(1335175264), null);
            }

            /// <summary>
            /// Format the field as an address
            /// </summary>
            /// <returns></returns>
            public string FormatAddress()
            {
                return FormatAddress(StringLookup.Get(1335167837));
            }
            /// <summary>
            /// Formats address
            /// </summary>
            /// <param name="delimiter"></param>
            /// <returns></returns>
            public string FormatAddress(string delimiter)
            {
                return FormatAddress(delimiter, context.Context.GetPageHeight());
            }
            public string FormatAddress(string delimiter, int lcid)
            {
                if (!addressFormat.EndsWith("1"))
                {//Does not follow naming convention and is not a address
                    // The fallback is ToString, which yields the same caption and value text as
                    // Format().
                    return this.ToString();
                }

                return context.FormatAddress2(addressFormat, delimiter, lcid, context.Context.GetPageWidth());
            }

            /// <summary>
            /// Caclulates the sum of the field
            /// </summary>
            public Decimal Sum
            {
                get
                {
                    var dotNetValue = context.CurrentRecord.GetFieldValue(field.FieldNo);  // Save to restore

                    // ALCalcSums leaves the total in the field of the current record. The total is
                    // read first and the saved value is then written back, so the record ends as
                    // it was. When ALCalcSums returns false, 0 is returned.
                    if (context.CurrentRecord.ALCalcSums(field.FieldNo))
                    {
                        NavValue sum = context.CurrentRecord.GetFieldValue(field.FieldNo);
                        context.CurrentRecord.SetFieldValue(field.FieldNo, dotNetValue);
                        return Decimal18.ToDecimal(sum.ToDecimal());
                    }
                    return 0;
                }
            }

            /// <summary>
            /// The Dateformula of the Field
            /// </summary>
            public string DateFormula
            {
                get
                {
                    NavValue value = context.CurrentRecord.GetFieldValue(field.FieldNo);
                    // Only DateFormula values are formatted; any other type throws with the field
                    // name in the message.
                    switch (value.NavType)
                    {
                        case NavType.DateFormula:
                            return NavFormatEvaluateHelper.Format(value, 0, 9);

                        default:
                            throw new Exception(field.FieldName + " is not Dateformula or Codeunit!");
                    }
                }
            }

            /// <summary>
            /// Read the Blob as an Image
            /// </summary>
            public object Thumbnail
            {
                get
                {
                    NCLMetaField meta = context.CurrentRecord.MetaTable.GetFieldByNo(field.FieldNo);
                    // The type is compared by its name text. For Blob or Media fields, the field
                    // value is turned into a Guid key and looked up; any other type gives null.
                    if (meta.FieldNavType.ToString() == "Blob" || meta.FieldNavType.ToString() == "Media")
                    {
                        Guid key = NavReportContext.GetGuid(context.CurrentRecord.GetFieldValue(meta));
                        return ReadImageFromTable(key);
                    }
                 
                    return null;
                }
            }

            private object ReadImageFromTable(Guid key)
            {
                // Try read from table
                if (context.Context.TableExists(2000000185))
                {
                    // A new record of table 2000000185 is filtered on field 2 equal to the key,
                    // and the first match is taken.
                    NavRecord rec = new NavRecord((NavReport)context.Context.Owner, 2000000185, default(SecurityFiltering));
                    try
                    {
                        rec.ALSetRange(2, new NavGuid(key));
                        // With TrapError a failed find returns false instead of raising, which
                        // leads to the null at the end.
                        if (rec.ALFindFirst(DataError.TrapError))
                        {
                            // Field 3 is calculated before its bytes are read, and
                            // FileSignatures.FromByteArray turns those bytes into the returned
                            // object.
                            rec.ALCalcFields(3);
                            return FileSignatures.FromByteArray(rec.GetFieldValue(3).GetBytes());
                        }
                    }
                    finally
                    {
                        // The finally block disposes the record on every path, including the early
                        // return with the image.
                        rec.Dispose();
                    }
                }
                return null;
            }

            public override string ToString()
            {
                return Format();
            }


        }

    }


}

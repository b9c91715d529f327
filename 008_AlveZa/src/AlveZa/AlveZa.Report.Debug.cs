/*
 * Writes a nested XML trace of report processing, turning each processing step into one element
 * whose element and attribute names come from Element values. When no XML writer is set, each
 * method does nothing. Elements are opened and closed across separate calls, so the calls must
 * stay balanced. WriteSection2 leaves its element open until WriteOutputSection closes it.
 * EndDataItem writes PostDataItem into the element currently open for the data item and then
 * closes that element.
 */
using System;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Writes an XML trace of the report processing for debugging
        /// </summary>
        public partial class Debugger
        {
            /// <summary>
            /// Members are written through ToString as element and attribute names, so renaming a
            /// member changes the names in the trace.
            /// </summary>
            public enum Element
            {
                AlveZaReports,
                Report,
                ObjectId,
                LanguageId,
                Definition,
                Pre,
                Post,
                DataItem,
                PreDataItem,
                WriteDataItem,
                PostDataItem,
                DataItemId,
                WriteGroupTotal,
                GroupTotalFieldNo,
                WriteSection,
                OutputSection,
                SectionId,
                Output,
                WriteControl,
                ControlId,
                Text,
                Paper,
                Height,
                Width,
                Top,
                Bottom,
                Left,
                Right,
                PageOffset,
                Debug,
                DataType,
                AddGroupTotalField,
                CurrentKey,
                Columns,
                Column
            }

            internal void WriteDataItem2(string dataItem, GroupDataProvider data, int languageId)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.WriteDataItem.ToString());

                    xmlWriter.WriteAttributeString(Element.LanguageId.ToString(), languageId.ToString());

                    // Only a NavReportContext supplies a current key and column values; for any
                    // other provider the element carries just the language id.
                    var navContext = data as NavReportContext;
                    if (navContext != null)
                    {
                        xmlWriter.WriteAttributeString(Element.CurrentKey.ToString(), navContext.GetCurrKey(dataItem));

                        // first stays true until a column arrives, so the Columns wrapper is
                        // opened lazily and left out when there are no columns; the check after
                        // the loop closes it only if it was opened.
                        bool first = true;

                        foreach (var item in navContext.GetColumnValues(dataItem))
                        {
                            if (first)
                            {
                                xmlWriter.WriteStartElement(Element.Columns.ToString());
                                first = false;
                            }

                            xmlWriter.WriteStartElement(Element.Column.ToString());
                            // Each Column element gets one attribute named by the column key, so a
                            // key "No" with value "1000" gives Column No="1000"; keys must
                            // therefore be valid XML names.
                            xmlWriter.WriteAttributeString(item.Key, item.Value);
                            xmlWriter.WriteEndElement();
                        }
                        if (!first)
                        {
                            xmlWriter.WriteEndElement();
                        }
                    }
                    xmlWriter.WriteEndElement();
                }
            }

            internal void EndDataItem(string dataItem)
            {
                if (xmlWriter != null)
                {
                    WriteElement(Element.PostDataItem);
                    xmlWriter.WriteEndElement();
                }
            }

            internal void WriteGroupTotal2(string dataItem, int groupTotalFieldNo)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.WriteGroupTotal.ToString());
                    xmlWriter.WriteAttributeString(Element.GroupTotalFieldNo.ToString(), groupTotalFieldNo.ToString());
                    xmlWriter.WriteEndElement();
                }
            }

            internal void WriteDefaultGroupTotal(string dataItem)
            {
                // Field number 0 marks the default group total.
                WriteGroupTotal2(dataItem, 0);
            }

            internal void WriteSection2(string dataItem, string sectionId)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.WriteSection.ToString());
                    // The WriteSection element stays open so the following WriteOutputSection can
                    // write its OutputSection child into it and then close it.
                    xmlWriter.WriteAttributeString(Element.SectionId.ToString(), sectionId);
                }
            }

            internal void WriteOutputSection(bool output, float pageOffset)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.OutputSection.ToString());
                    // bool.ToString gives "True" or "False"; lowering it gives the XML boolean
                    // form "true" or "false".
                    xmlWriter.WriteAttributeString(Element.Output.ToString(), output.ToString().ToLower());
                    xmlWriter.WriteAttributeString(Element.PageOffset.ToString(), pageOffset.ToString());
                    xmlWriter.WriteEndElement();
                    //End write section
                    xmlWriter.WriteEndElement();
                }
            }

            internal void WriteControl2(string controlId, string text, string dataType)
            {
                if (xmlWriter != null)
                {
                    xmlWriter.WriteStartElement(Element.WriteControl.ToString());
                    xmlWriter.WriteAttributeString(Element.ControlId.ToString(), controlId);
                    // Characters below code 32 become '?'. Replace swaps every occurrence of that
                    // character at once and keeps the length, so the index stays in range.
                    // Example: "a\tb\nc" becomes "a?b?c". text must not be null.
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] < 32)
                        {
                            text = text.Replace(text[i], '?');
                        }
                    }
                    xmlWriter.WriteAttributeString(Element.Text.ToString(), text);
                    if (dataType != null)
                    {
                        xmlWriter.WriteAttributeString(Element.DataType.ToString(), dataType);
                    }
                    xmlWriter.WriteEndElement();
                }
            }
        }
    }
}

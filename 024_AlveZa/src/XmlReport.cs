/*
 * Converts a comma-separated report export into nested XML and saves it. Convert reads lines with
 * TextFieldParser, skips or acts on marker lines, and turns each 21-field Control line into a
 * Control element. Each Control goes under three levels of Group elements and a Record. The Level
 * fields hold the current element at each depth between lines, and a changed grouping value clears
 * that depth and all below it. Any parse error throws before XmlFileName is written.
 */
using AlveZa;
using System;
using System.Globalization;
using System.IO;
using System.Xml;


namespace AlveZa
{
    public class XmlReport
    {
        public string InputFileName { get; set; }
        public string XmlFileName { get; set; }

        void NewDocument()
        {
            Level1Element = null;
            Level2Element = null;
            Level3Element = null;
        }

        void NewPage()
        {
        }

        void NewRecord(ref XmlElement sectionElement, ref XmlElement recordElement)
        {
        }

        /// <summary>
        /// A null entry means the next Control line creates a new element at that depth.
        /// </summary>
        XmlElement Level1Element;
        XmlElement Level2Element;
        XmlElement Level3Element;
        XmlElement Level4Element;

        public void Convert()
        {
            if (!File.Exists(InputFileName))
            {
                throw new FileNotFoundException(string.Format("XML export cannot find the input file '{0}'.", InputFileName));
            }
            if (ReportsUtil.DebugMode)
            {
                ReportsUtil.SaveDebugCopy(InputFileName, "XmlExport.txt");
            }

            int index = 0;
            int recordNo = 0;
            XmlDocument document = new XmlDocument();
            document.LoadXml("<XML/>");
            XmlNode rootNode = document.DocumentElement;

            Microsoft.VisualBasic.FileIO.TextFieldParser parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(InputFileName);
            parser.TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited;
            parser.SetDelimiters(new string[] { "," });
            parser.CommentTokens = new string[] { "#" };

            int lineNo = 0;
            uint pageCount = 0;
            string prevLevel1 = null;
            string prevLevel2 = null;
            string prevLevel3 = null;

            while (!parser.EndOfData)
            {
                lineNo++;


                index = 0;
                string[] fields = parser.ReadFields();
                // Empty lines and PageSettings or FormatInfo lines add nothing to the XML.
                if (fields.Length == 0 || fields[0] == "PageSettings" || fields[0] == "FormatInfo")
                {
                    continue;
                }

                if (fields[0] == "NewDocument") { pageCount++; continue; }

                if (fields[0] == "NewPage") { recordNo++; continue; }

                // Clearing only the Record starts a new Record inside the same groups. Without it,
                // consecutive controls with unchanged grouping values share one Record.
                if (fields[0] == "NewDataItem") { Level4Element = null; continue; }

                if (fields.Length == 1) { continue; }

                // A 21-field line not starting with Control is ignored. Any other field count
                // stops the conversion.
                if (fields.Length == 21)
                {
                    if (fields[index++] == "Control")
                    {
                        // The second field names level 2 and the third names level 1, so the
                        // outermost Group comes from the third column.
                        string level2 = fields[index++];
                        string level1 = fields[index++];
                        string level3 = fields[index++];
                        string level4 = fields[index++];
                        string name = fields[index++];
                        string type = fields[index++];
                        // Parsed with the invariant culture; a malformed value throws
                        // FormatException and ends the conversion.
                        decimal x = Math.Round(decimal.Parse(fields[index++], CultureInfo.InvariantCulture));
                        decimal y = Math.Round(decimal.Parse(fields[index++], CultureInfo.InvariantCulture));
                        // The right and bottom edges, from the width and height. For example, x
                        // 10.4 and width 5.6 give x 10 and right 16.
                        decimal right = x + Math.Round(decimal.Parse(fields[index++], CultureInfo.InvariantCulture));
                        decimal bottom = y + Math.Round(decimal.Parse(fields[index++], CultureInfo.InvariantCulture));
                        string horizontalAlignment = fields[index++];
                        float rotation = float.Parse(fields[index++], CultureInfo.InvariantCulture);
                        string fontName = fields[index++];
                        string fontStyle = fields[index++];
                        string foreColor = fields[index++];
                        string backColor = fields[index++];
                        string justify = fields[index++];
                        string strike = fields[index++];
                        string text = fields[index++];
                        string underline = fields[index++];
                        // A change at an outer level resets that level and every level below it. A
                        // new level-2 name under the same level-1 name keeps the level-1 Group but
                        // starts new level-2, level-3 and Record elements.
                        if (level1 != prevLevel1)
                        {
                            Level1Element = null;
                            Level2Element = null;
                            Level3Element = null;
                            Level4Element = null;
                        }
                        else if (level2 != prevLevel2)
                        {
                            Level2Element = null;
                            Level3Element = null;
                            Level4Element = null;
                        }
                        else if (level3 != prevLevel3)
                        {
                            Level3Element = null;
                            Level4Element = null;
                        }

                        if (Level1Element == null)
                        {
                            Level1Element = document.CreateElement("Group");
                            Level1Element.SetAttribute("Name", level1);
                            rootNode.AppendChild(Level1Element);
                        }
                        if (Level2Element == null)
                        {
                            Level2Element = document.CreateElement("Group");
                            Level2Element.SetAttribute("Name", level2);
                            Level1Element.AppendChild(Level2Element);
                        }
                        if (Level3Element == null)
                        {
                            Level3Element = document.CreateElement("Group");
                            Level3Element.SetAttribute("Name", level3);
                            // Type is taken from the control that creates the group. Later
                            // controls with another level-4 value but the same first three names
                            // still join this group.
                            Level3Element.SetAttribute("Type", level4);
                            Level2Element.AppendChild(Level3Element);
                        }
                        if (Level4Element == null)
                        {
                            Level4Element = document.CreateElement("Record");
                            Level3Element.AppendChild(Level4Element);
                        }

                        XmlElement controlElement = document.CreateElement("Control");
                        controlElement.InnerText = text;
                        controlElement.SetAttribute("Name", name);
                        controlElement.SetAttribute("Type", type);
                        Level4Element.AppendChild(controlElement);
                        // Updated only after a Control is written, so marker lines in between do
                        // not affect change detection.
                        prevLevel1 = level1;
                        prevLevel2 = level2;
                        prevLevel3 = level3;
                    }
                }
                else
                {
                    throw new Exception(string.Format("Error parsing line {0}. Incorrect field count {1}.", parser.LineNumber, fields.Length));
                }

            }
            parser.Close();

            document.Save(XmlFileName);
        }
    }
}

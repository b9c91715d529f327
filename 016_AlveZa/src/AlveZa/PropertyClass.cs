/*
 * Holds the name/value properties of one report object and reads, converts, rewrites and
 * serializes them. AddProperty maps older property names to current ones and keeps each name
 * present once. FormatProperties writes the list back out as indented Name=Value; lines. The
 * PrepareEvent overloads rewrite trigger code held in property values, adding a call before or
 * after the existing code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlveZa
{

    public class PropertyClass
    {
        /// <summary>
        /// Kept in insertion order, which FormatProperties follows; AddProperty and
        /// ReplaceOrAddProperty move a replaced property to the end.
        /// </summary>
        public List<Property> Properties;
        /// <summary>
        /// Compared exactly and case-sensitively by the bool readers; being static, a change
        /// affects every instance.
        /// </summary>
        public static string TrueValue = "Yes";
        public static string FalseValue = "No";

        public PropertyClass(List<Property> Properties = null)
        {
            this.Properties = Properties == null ? new List<Property>() : Properties;
        }

        public Property Find(string Name)
        {
            // Exact, case-sensitive name match returning the first hit, or null when there is
            // none.
            return Properties.Find(x => x.Name == Name);
        }

        public string Value(string Name)
        {
            var p = Find(Name);
            if (p != null)
                return p.Value;

            return null;
        }

        public string Value(string Name, string Default)
        {
            var v = Value(Name);
            if (v != null)
                return v;

            return Default;
        }

        public string Caption(string Language)
        {
            // CaptionML wins over Caption, and only the text after the first '=' is returned, so a
            // value like ENU=Total = 5 gives Total = 5.
            var p = Find("CaptionML");
            if (p != null)
                return p.Value.Split(new char[] { '=' },2)[1]; //to handle more equalities in the caption like °

            p = Find("Caption");
            if (p != null)
                return p.Value;

            return null;
        }

        /// <summary>
        /// Returns text, not a bool: TRUE only for exactly TrueValue and FALSE for any other stored
        /// value; the default is mapped the same way.
        /// </summary>
        public string BoolValue(string Name, bool Default = false)
        {
            var v = Value(Name);
            if (v == null)
                return (Default ? "TRUE" : "FALSE");

            if (v == TrueValue)
                return "TRUE";

            return "FALSE";
        }

        public bool Bool(string Name, bool Default = false)
        {
            var v = Value(Name);
            if (v == null)
                return Default;

            if (v == TrueValue)
                return true;

            else
                return false;
        }

        public string StringValue(string Name, string Default = null)
        {
            var v = Value(Name);
            return v ?? Default;
        }

        /// <summary>
        /// Both the parsed value and the default are divided by ten with integer division, so a
        /// stored 600 gives 60 and 605 also gives 60.
        /// </summary>
        public int IntValue(string Name, int Default)
        {
            var p = Find(Name);
            if (p != null)
                return int.Parse(p.Value) / 10; //to convert from the external form (600) to the internal (60)
            return Default / 10;
        }

        public void ReplaceProperty(string Name, string NewValue)
        {
            var i = Properties.FindIndex(x => x.Name == Name);
            Properties[i].Value = NewValue;
        }

        public void ReplaceOrAddProperty(string Name, string NewValue)
        {
            // Deleting and then adding puts the property at the end of the list and lets
            // AddProperty apply its renames.
            DeleteProperty(Name);
            AddProperty(new Property(Name, NewValue));
        }

        //The function makes the replace in p.Value
        public void PrepareEvent(Property p, string DataItemId)
        {
            if (p != null)
            {
                // Points report-level flags at one data item, e.g. ReportAlveZa.NewPagePerRecord
                // becomes ReportAlveZa.GetDataItem('X').NewPagePerRecord.
                p.Value = p.Value.Replace("CurrReport.PRINTONLYIFDETAIL", String.Format("ReportAlveZa.GetDataItem('{0}').PrintOnlyIfDetail", DataItemId));
                p.Value = p.Value.Replace("ReportAlveZa.PrintOnlyIfDetail", String.Format("ReportAlveZa.GetDataItem('{0}').PrintOnlyIfDetail", DataItemId));
                p.Value = p.Value.Replace("ReportAlveZa.NewPagePerRecord", String.Format("ReportAlveZa.GetDataItem('{0}').NewPagePerRecord", DataItemId));
            }
        }

        public void PrepareEvent(string Name, string Function, string FunctionCall, bool Pre, string DataItemId = "Unknown")
        {
            var p = Find(Name);

            if (p == null)
            {
                AddProperty(new Property(Name, Function));
                return;
            }

            PrepareEvent(p, DataItemId);

            int i;
            // A FORNAVSIGNATURE placeholder marks where the call goes; a post-call gets a leading
            // ';' to separate it from the code before it.
            if (p.Value.Contains("FORNAVSIGNATURE"))
            {
                ReplaceProperty(p.Name, p.Value.Replace("FORNAVSIGNATURE", (Pre ? String.Empty : ";") + FunctionCall));
            }
            else if (Pre)
            {
                // 7 is the length of BEGIN plus CRLF, so the call lands on its own line right
                // after the first BEGIN.
                i = p.Value.IndexOf("BEGIN\r\n") + 7;
                ReplaceProperty(p.Name, p.Value.Insert(i, "  " + FunctionCall + "\r\n"));
            }
            else //procedure is postevent AND not have the FORNAVSIGNATURE
            {
                // A post-call goes before the first ReportAlveZa. call already inserted, else
                // just before the final END.
                i = p.Value.IndexOf("ReportAlveZa.");
                if (i < 0)
                {
                    // Inserting before the CRLF of the first CRLF+END keeps END on its own line,
                    // giving ...CRLF ;Call CRLF END.
                    i = p.Value.IndexOf("\r\nEND");
                    ReplaceProperty(p.Name, p.Value.Insert(i, "\r\n  ;" + FunctionCall));
                }
                else
                    ReplaceProperty(p.Name, p.Value.Insert(i, FunctionCall + "\r\n  "));
            }
        }

        public void AddProperty(Property p)
        {
            // Renames older property names to their current ones before the property is stored.
            switch (p.Name)
            {
                case "FontStrikethru": //To support 2009 files
                    p.Name = "FontStrikeout";
                    break;
                case "ShapeStyle": //To support 2009 files
                    p.Name = "ShapeType";
                    break;
                case "PadChar": //To support 2009 files
                    p.Name = "PadString";
                    break;
                case "LeaderDots": //To support 2009 files
                    // LeaderDots Yes becomes a PadString of " . ", No is dropped without being
                    // added, and any other value stays under LeaderDots.
                    switch (p.Value)
                    {
                        case "Yes":
                            p.Name = "PadString";
                            p.Value = " . ";
                            break;
                        case "No":
                            return;
                    }
                    break;
                case "Focusable": //To add the 2009 only properties too. If not the AddOn will not work correctly 
                    p.Name = "AutoFit";
                    break;
                case "OnOpenForm":
                    p.Name = "OnOpenPage";
                    break;
                case "OnCloseForm":
                    p.Name = "OnClosePage";
                    break;
                case "OnQueryCloseForm":
                    p.Name = "OnQueryClosePage";
                    break;
                case "UseReqForm":
                    p.Name = "UseRequestPage";
                    break;
                default:
                    break;
            }

            // Keeps names unique: an existing property with the renamed name is removed, so the
            // new one replaces it at the end of the list.
            if (Properties.FindIndex(x => x.Name == p.Name) != -1)
                DeleteProperty(p.Name);// Delete the old one if is already there

            Properties.Add(p);
        }

        /// <summary>
        /// Removes only the first match and returns its value, or null when the name is absent.
        /// </summary>
        public string DeleteProperty(string Name)
        {
            var i = Properties.FindIndex(x => x.Name == Name);
            if(i  == -1)
                return null;              // non-found

            var value = Properties[i].Value;
            Properties.RemoveAt(i);       // To delete the property we just need delete it from the collection
            return value;
        }

        /// <summary>
        /// Rewrites the stored value in place to TRUE when it equals TrueValue and to FALSE
        /// otherwise; a missing property stays missing.
        /// </summary>
        public void ReplacePropertyBoolValue(string Name)
        {
            var p = Value(Name);
            if (p != null)
                ReplaceProperty(Name, p == TrueValue ? "TRUE" : "FALSE");
        }

        /// <summary>
        /// A null ValidProperties lets every property through, and properties with an empty value
        /// are left out.
        /// </summary>
        public string FormatProperties(int StartPos, string[] ValidProperties)
        {
            var l = new StringBuilder();

            foreach (var p in Properties)
            {
                //Put the valid properties in the right format and indentation
                if ((ValidProperties == null || ValidProperties.Contains(p.Name)) && p.Value != "")
                {
                    var pValue = p.Value;
                    if (p.IsML())
                    {
                        // Multi-language values are split on ';': CaptionML holding
                        // DEU=Summe;ENU=Total gives CaptionML=DEU=Summe; and then ENU=Total; on a
                        // line indented by the name length plus two.
                        var c = pValue.Split(';');
                        l.AppendFormat("{0}={1}", p.Name, c[0]);
                        for (var i = 1; i < c.Length; i++)
                        {
                            // A part with '=' at index 3, like ENU=..., starts a new language
                            // line; any other part was a ';' inside the text and is joined back
                            // on.
                            if (c[i].IndexOf('=') == 3)  //Language value found
                            {
                                //length name + '=' + '1-char'(;);
                                l.AppendFormat(";\r\n{0}{1}", Utils.CreateIndent(p.Name.Length + 2), c[i]);
                            }
                            else
                                l.AppendFormat(";{0}", c[i]);

                        }
                        l.Append(";\r\n");
                    }
                    else
                    {
                        // A value holding ';' that is not a BEGIN...END code block is bracketed,
                        // so its ';' is not read as the terminator.
                        if (pValue.Contains(';') && !pValue.StartsWith("BEGIN") && !pValue.EndsWith("END;") && !pValue.EndsWith("END"))
                            pValue = "[" + pValue + "]";

                        //length name + '=' + '1-char'(';');
                        l.AppendFormat("{0}={1};\r\n", p.Name, pValue.Replace("\r\n", "\r\n" + Utils.CreateIndent(p.Name.Length + 1)));
                    }
                }
            }

            return l.ToString();
        }

        public int DataItemTable()
        {
            var v = Value("DataItemTable");
            if (v != null)
                return int.Parse(v.Substring(5));
            return 0;
        }

        public int DataItemIndent()
        {
            var v = Value("DataItemIndent");
            if (v != null)
                return int.Parse(v);
            return 0;
        }
    }
}

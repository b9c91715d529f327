/*
 * Holds one named report property as a pair of strings and interprets its value. It recognizes
 * multi-language captions and reads yes/no truth. For names that PropertyName registers as bool,
 * it rewrites lowercase true/false to Yes/No. AddFont expands one comma-separated font attribute
 * into separate font name, size and style properties appended to the caller's list.
 */
namespace AlveZa
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class Property
    {
        private string _Name;
        private string _Value;

        public string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }
        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                _Value = value;
            }
        }

        public Property(string pName, string pValue)
        {
            this.Name = pName;
            this.Value = pValue;
        }

        /// <summary>
        /// True only for the four caption-like names when the value begins with '['. The same name
        /// with a plain value, or any other name, gives false.
        /// </summary>
        public bool IsML()
        {
            if (this.Name == PropertyName.CaptionML || this.Name == PropertyName.ReqFilterHeadingML || this.Name == PropertyName.OptionCaptionML || this.Name == "ToolTipML")
            {
                if (this.Value.StartsWith("["))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsTrue()
        {
            // Case-insensitive, so "TRUE", "Yes" and "yes" all count; anything else, such as "1",
            // is false.
            return (Value.ToLower() == "true" || Value.ToLower() == "yes");
        }
        public bool IsBool()
        {
            return PropertyName.IsBool(_Name);
        }

        /// <summary>
        /// Only the exact lowercase strings change, so "True" stays as is, and names not registered
        /// as bool keep their value.
        /// </summary>
        public void SetYesNo()
        {
            if (IsBool())
            {
                if (Value == "true")
                    Value = "Yes";
                else
                    if (Value == "false")
                        Value = "No";
            }
        }

        /// <summary>
        /// Expects a value such as "Arial, 10pt, Style=Bold, Italic": part 0 is the name, part 1
        /// the size with a unit suffix, and parts 2 onward are styles. That example adds FontBold
        /// and FontItalic, plus name and size only where they differ from the Printing defaults.
        /// </summary>
        public static void AddFont(List<Property> Properties, XmlAttribute Property)
        {
            string[] FontProperties = Property.Value.Split(new char[] { ',' });
            for (int i = 0; i < FontProperties.Length; i++)
            {
                FontProperties[i] = FontProperties[i].Trim();
            }
            String FontName = FontProperties[0];
            if (FontName != Printing.DefaultFontName)
            {
                Properties.Add(new Property(PropertyName.FontName, FontName));
            }
            // Drops the last two characters, so "10pt" gives "10", which is then compared as text
            // with the default size.
            String FontSize = FontProperties[1].Substring(0, FontProperties[1].Length - "pt".Length);
            if (FontSize != Printing.DefaultFontSize.ToString())
            {
                Properties.Add(new Property(PropertyName.FontSize, FontSize));
            }

            for (int i = 2; i < FontProperties.Length; i++)
            {
                // Only the first style carries the "Style=" prefix; unrecognized style words add
                // nothing.
                if (i == 2)
                    FontProperties[2] = FontProperties[2].Substring("Style=".Length);
                switch (FontProperties[i])
                {
                    case "Bold":
                        Properties.Add(new Property(PropertyName.FontBold, "Yes"));
                        break;
                    case "Italic":
                        Properties.Add(new Property(PropertyName.FontItalic, "Yes"));
                        break;
                    case "Strikeout":
                        Properties.Add(new Property(PropertyName.FontStrikeout, "Yes"));
                        break;
                    case "Underline":
                        Properties.Add(new Property(PropertyName.FontUnderline, "Yes"));
                        break;
                }
            }
        }
    }
}

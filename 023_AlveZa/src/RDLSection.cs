/*
 * Holds one report section: its type and name, its XML fragment, and the data item, tablix,
 * ShowOutput, column and grouping details that go with it. ChangeType retypes a section by
 * rewriting the type inside its name and renaming both that name and the band marker throughout
 * the XML.
 */
namespace AlveZa
{
  using System.Collections.Generic;
  using System.Xml;
  using AlveZa;
  using System;
  using System.Windows.Forms;
    public class RDLSection
    {
        public string Type;
        public string Name;
        public string Xml;
        public string DataItemId;
        public string TablixName;
        public string ShowOutput;
        public Dictionary<string, ColumnFlags> Columns;
        public List<string> GroupExpressions;
        public bool ResetPageNumber;
        public bool NewPage;

        public RDLSection(string Type, string Name, Dictionary<string, ColumnFlags> Columns, string Xml, string DataItemId = null, string TablixName = null, string ShowOutput = null, bool NewPage = false, List<string> GroupExpressions = null, bool ResetPageNumber = false)
        {
            this.Columns = Columns;
            this.Type = Type;
            this.Name = Name;
            this.Xml = Xml;
            this.DataItemId = DataItemId;
            this.TablixName = TablixName;
            this.ShowOutput = ShowOutput;
            this.GroupExpressions = GroupExpressions;
            this.ResetPageNumber = ResetPageNumber;
            this.NewPage = NewPage;
        }

       
        /// <summary>
        /// Xml is rewritten with the old Name before Name is reassigned. With Type "Header", Name
        /// "Header1" and NewType "Footer", the name becomes "Footer1" and "AlveZaHeaderBand" in the
        /// XML becomes "AlveZaFooterBand".
        /// </summary>
        public void ChangeType(string NewType)
        {
            string newname = Name.Replace(Type, NewType);
            Xml = Xml.Replace(Name, newname);
            Xml = Xml.Replace(string.Format("AlveZa{0}Band", Type), string.Format("AlveZa{0}Band", NewType));
            Name = newname;
            Type = NewType;
        }
    }
}

using System;

namespace AlveZa
{
    public partial class TextObject
    {
        /// <summary>
        /// The object type its first line names: "Report" of "OBJECT Report 50000 ...", "report"
        /// of an AL "report 50000 ...".
        /// </summary>
        public string Type
        {
            get
            {
                string[] header = TextDefinition.TrimStart().Split(new[] { ' ' }, 3);
                return IsAl ? header[0] : header[1];
            }
        }
    }
}

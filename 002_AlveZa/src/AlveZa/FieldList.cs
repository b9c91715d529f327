using System.Collections.Generic;
using System.Linq;

namespace AlveZa
{
    /// <summary>
    /// The names of a comma-separated field list, e.g. a data item's CalcFields.
    /// </summary>
    public class FieldList
    {
        /// <param name="list">The list as written.</param>
        /// <param name="trim">Whether blanks around the names go.</param>
        /// <param name="quote">The character names are quoted with, taken off; '\0' for none.</param>
        public FieldList(string list, bool trim, char quote)
        {
            foreach (var name in list.Split(',').Where(n => n.Trim().Length > 0))
            {
                var field = trim ? name.Trim() : name;
                Fields.Add(quote == '\0' ? field : field.Trim(quote));
            }
        }

        public List<string> Fields { get; } = new List<string>();
    }
}

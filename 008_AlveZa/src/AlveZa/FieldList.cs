using System.Collections.Generic;
using System.Text;

namespace AlveZa
{
    /// <summary>
    /// A comma-separated list of field names as the layout and the link keys write it, e.g.
    /// <c>"No.","Posting Date",Amount</c>. A leading XML tag (<c>&lt;Field No="..."&gt;</c>) is
    /// skipped. Fields holds the names as written; ExternalFieldNames the ids the dataset columns
    /// carry (Utils.CreateValidId).
    /// </summary>
    internal sealed class FieldList
    {
        internal FieldList(string text, bool unquote, char terminator)
        {
            var names = new List<string>();
            text = text ?? string.Empty;
            var tagEnd = text.IndexOf('>');
            if (tagEnd >= 0 && text.IndexOf('<') <= tagEnd)
                text = text.Substring(tagEnd + 1);
            var name = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (!quoted && terminator != '\0' && c == terminator)
                    break;
                if (c == '"')
                {
                    // A doubled quote inside a quoted name stands for one quote.
                    if (quoted && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        name.Append(c);
                        i++;
                    }
                    else
                        quoted = !quoted;
                    if (!unquote)
                        name.Append(c);
                    continue;
                }
                if (c == ',' && !quoted)
                {
                    Add(names, name);
                    continue;
                }
                name.Append(c);
            }
            Add(names, name);
            Fields = names.ToArray();
            ExternalFieldNames = names.ConvertAll(Utils.CreateValidId).ToArray();
        }

        internal string[] Fields { get; }

        internal string[] ExternalFieldNames { get; }

        private static void Add(List<string> names, StringBuilder name)
        {
            var value = name.ToString().Trim();
            name.Clear();
            if (value.Length > 0)
                names.Add(value);
        }
    }
}

using System;
using System.Globalization;

namespace AlveZa
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whether id lies in a NAV filter expression such as "50000..50099|60000": ranges
        /// ("a..b", open at either end) and single values, joined by '|'.
        /// </summary>
        public static bool InRange(this string filter, string id)
        {
            if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
                return false;
            foreach (var part in filter.Split('|'))
            {
                var term = part.Trim();
                var dots = term.IndexOf("..", StringComparison.Ordinal);
                if (dots < 0)
                {
                    if (long.TryParse(term, NumberStyles.Integer, CultureInfo.InvariantCulture, out long single) && single == value)
                        return true;
                    continue;
                }
                var from = term.Substring(0, dots).Trim();
                var to = term.Substring(dots + 2).Trim();
                long low = long.MinValue, high = long.MaxValue;
                if ((from.Length == 0 || long.TryParse(from, NumberStyles.Integer, CultureInfo.InvariantCulture, out low))
                    && (to.Length == 0 || long.TryParse(to, NumberStyles.Integer, CultureInfo.InvariantCulture, out high))
                    && value >= low && value <= high)
                    return true;
            }
            return false;
        }
    }
}

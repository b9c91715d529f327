/*
 * Applies a date formula to a start date and returns the new date. CalcDate cleans the formula,
 * then consumes it from left to right with one regex, one match per step. Each step either shifts
 * the running date by a signed count through the int overload of AddPeriod, or moves it to the
 * start or end of the current period through the bool overload. Steps run in order, so each one
 * works on the previous result.
 */
using System;
using System.Text.RegularExpressions;

namespace AlveZa
{
    public partial class Report
    {
        public static class DateFormula
        {
            private static readonly Regex stuff = new Regex(StringLookup.gp(1335175786), RegexOptions.Compiled);
            public static DateTime CalcDate(string formula, DateTime date)
            {
                if (string.IsNullOrWhiteSpace(formula)) return date;

                // ToUpperInvariant lets lowercase letters hit the upper-case labels in AddPeriod;
                // for example 'å' becomes 'Å'. An empty or whitespace formula has already returned
                // the date unchanged, time included.
                string f = formula.Trim().ToUpperInvariant().Replace(StringLookup.gp(1335171269), string.Empty);
                DateTime d = date;
                int index = 0;
                while (index < f.Length)
                {
                    var m = stuff.Match(f, index);
                    // The m.Index check stops the regex from skipping text, so any stray character
                    // is an error. The message uses the original formula but the offset into the
                    // cleaned one.
                    if (!m.Success || m.Index != index)
                        throw new FormatException(string.Format(StringLookup.gp(1335175583), formula, index));

                    // neg is true when the sign group holds the looked-up value. For a count it
                    // flips the sign; for a bare period letter it is passed as start and picks the
                    // period start instead of its end.
                    bool neg = m.Groups[StringLookup.gp(1335175661)].Value == StringLookup.gp(1335178146);

                    if (m.Groups[StringLookup.gp(1335175642)].Success)
                    {
                        char t = m.Groups[StringLookup.gp(1335175642)].Value[0];
                        d = AddPeriod(d, t, neg);
                    }
                    else
                    {
                        char t = m.Groups[StringLookup.gp(1335175622)].Value[0];
                        // int.Parse throws OverflowException for counts beyond Int32, and the Add
                        // calls throw once the date leaves DateTime's range. Month steps clamp, so
                        // January 31 plus one month is the last day of February.
                        int n = int.Parse(m.Groups[StringLookup.gp(1335175475)].Value);
                        if (neg) n = -n;
                        d = AddPeriod(d, t, n);
                    }

                    index += m.Length;
                }

                return d;
            }

            private static DateTime AddPeriod(DateTime d, char period, int n)
            {
                switch (period)
                {
                    case 'D':
                    case 'T':   return d.AddDays(n);
                    case 'U':
                    case 'W':   return d.AddDays(n * 7);
                    case 'M':   return d.AddMonths(n);
                    case 'K':
                    case 'Q':   return d.AddMonths(n * 3);
                    case 'J':
                    case 'Y':
                    case 'Å':   return d.AddYears(n);
                    default:    throw new FormatException(string.Format(StringLookup.gp(1335175481), period));
                }
            }

            /// <summary>
            /// Moves to a period boundary and drops the time of day. Weeks run Monday to Sunday: a
            /// Wednesday gives (3 + 6) % 7 = 2, so Monday is two days back and the end is that
            /// Monday plus six. A Sunday gives (0 + 6) % 7 = 6.
            /// </summary>
            private static DateTime AddPeriod(DateTime d, char period, bool start)
            {
                switch (period)
                {
                    case 'D':
                    case 'T':   return d.Date;
                    case 'U':
                    case 'W':   int mondayDW = ((int)d.DayOfWeek + 6) % 7;
                                    var monday = d.Date.AddDays(-mondayDW);
                                    if (!start) return monday.AddDays(6);
                                    else return monday;
                    case 'M':   var fd = new DateTime(d.Year, d.Month, 1);
                                    if (!start) return fd.AddMonths(1).AddDays(-1);
                                    else return fd;
                    case 'K':
                    // Gives the first month of the quarter: August gives ((8 - 1) / 3) * 3 + 1 =
                    // 7, so the range runs from July 1 to September 30.
                    case 'Q':   int m = ((d.Month - 1) / 3) * 3 + 1;
                                    var fm = new DateTime(d.Year, m, 1);
                                    if (!start) return fm.AddMonths(3).AddDays(-1);
                                    else return fm;
                    case 'J':
                    case 'Y':
                    case 'Å':   if (!start) return new DateTime(d.Year, 12, 31);
                                    else return new DateTime(d.Year, 1, 1);
                    default:    throw new FormatException(string.Format(StringLookup.gp(1335175481), period));
                }
            }
        }
    }
}

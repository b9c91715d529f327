/*
 * Holds a fixed number of decimal totals tagged with an Index, which IsIndex compares against;
 * sets are copied, cleared and summed position by position.
 */
using System;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Keeps decimal totals 
        /// </summary>
        internal sealed class TotalsSet
        {
            /// <summary>count totals for the field with number index (0: all fields, -1: pending).</summary>
            public TotalsSet(int count, int index)
            {
                // The length is fixed here; a negative count throws when the array is created.
                totals = new decimal[count];
                Index = index;
            }

            private decimal[] totals;

            public int Index;

            /// <summary>
            /// Copies values from one total to another  
            /// </summary>
            public void CopyFrom(TotalsSet source)
            {
                // A null source or a null array is ignored; the source's length drives the loop,
                // so a source longer than this set throws.
                if (source != null)
                {
                    if (source.totals != null)
                    {
                        for (int i = 0; i < source.totals.Length; i++)
                            totals[i] = source.totals[i];
                    }
                }
            }

            public bool IsIndex(int index)
            {
                return (Index == index);
            }

            public int GetLength()
            {
                if (totals != null)
                    return totals.Length;
                else
                    return 0;
            }

            public void ClearTotals()
            {
                for (int i = 0; i < GetLength(); i++)
                    totals[i] = 0;
            }

            /// <summary>
            /// Loops over this set's length, so other must be non-null and at least as long; for
            /// example, lengths 3 and 2 throw on the third element.
            /// </summary>
            public void AddTotals(TotalsSet other)
            {
                for (int i = 0; i < GetLength(); i++)
                    totals[i] = totals[i] + other.totals[i];
            }

            /// <summary>
            /// There is no bounds check here; an index outside 0 to length-1 throws from the array
            /// itself.
            /// </summary>
            public decimal GetTotal(int index)
            {
                return totals[index];
            }

            public void SetTotal(int index, decimal value)
            {
                totals[index] = value;
            }
        }
    }
}

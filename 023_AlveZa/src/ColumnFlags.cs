/*
 * Pairs a DataSetColumn with three flags, for a total column and for the first and last column,
 * all set by the constructor.
 */
namespace AlveZa
{
    public class ColumnFlags
    {
        public bool IsTotal;
        public bool IsFirst;
        public bool IsLast;
        public DataSetColumn Column;
        public ColumnFlags(DataSetColumn c, bool IsTotal, bool IsFirst, bool IsLast)
        {
            this.Column = c;
            this.IsTotal = IsTotal;
            this.IsFirst = IsFirst;
            this.IsLast = IsLast;
        }
    }
}

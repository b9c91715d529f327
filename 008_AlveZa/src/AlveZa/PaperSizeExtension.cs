/*
 * Attaches exact, fractional width and height values to PaperSize objects without changing that
 * class. It keeps them in a ConditionalWeakTable, so an entry lives only as long as its PaperSize.
 * A stored value of -1 means unset, and the getters then fall back to the PaperSize's own integer
 * Width or Height.
 */
using System.Drawing.Printing;
using System.Runtime.CompilerServices;

namespace AlveZa
{
    /// <summary>
    /// Allows to set exact papersize dimensions for a PaperSize.
    /// When no exact value is set, the reported dimension of the PaperSize is used.
    /// </summary>
    public static class PaperSizeExtension
    {
        /// <summary>
        /// Keys are held weakly. GetOrCreateValue adds a fresh ExactSizeData with both values at -1
        /// on first access, even from a getter.
        /// </summary>
        static readonly ConditionalWeakTable<PaperSize, ExactSizeData> conditionalWeakTable = new ConditionalWeakTable<PaperSize, ExactSizeData>();

        public static double GetExactHeight(this PaperSize paperSize)
        {
            var dimension = conditionalWeakTable.GetOrCreateValue(paperSize).ExactHeight;                        
            // Only exactly -1 counts as unset. Any other value, including 0 or other negatives, is
            // returned as stored.
            if (dimension==-1.0)
                dimension=paperSize.Height;
            return dimension;
        }

        public static void SetExactHeight(this PaperSize paperSize, double newValue)
        {            
            conditionalWeakTable.GetOrCreateValue(paperSize).ExactHeight = newValue;                        
        }

        public static double GetExactWidth(this PaperSize paperSize)
        {
            var dimension = conditionalWeakTable.GetOrCreateValue(paperSize).ExactWidth;
            if (dimension == -1.0)
                dimension = paperSize.Width;
            return dimension;
        }

        public static void SetExactWidth(this PaperSize paperSize, double newValue)
        {
            conditionalWeakTable.GetOrCreateValue(paperSize).ExactWidth = newValue;
        }

        sealed class ExactSizeData
        {            
            /// <summary>
            /// Both start at -1, the marker the getters test for.
            /// </summary>
            public double ExactWidth = -1;
            public double ExactHeight = -1;
        }
    }
}

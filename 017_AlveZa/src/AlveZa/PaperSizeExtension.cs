using System.Drawing.Printing;
using System.Runtime.CompilerServices;

namespace AlveZa
{
    /// <summary>
    /// Attaches exact fractional sizes to PaperSize objects, which only hold integer hundredths of
    /// an inch.
    /// </summary>
    public static class PaperSizeExtension
    {
        private sealed class ExactSizeValues
        {
            public double ExactWidth = -1;
            public double ExactHeight = -1;
        }

        /// <summary>
        /// ConditionalWeakTable keys by object identity and drops an entry along with its
        /// PaperSize, so a different PaperSize instance carries no exact values.
        /// </summary>
        private static readonly ConditionalWeakTable<PaperSize, ExactSizeValues> table = new ConditionalWeakTable<PaperSize, ExactSizeValues>();


        /// <summary>
        /// Get the exact height of this paper in 100ths of an inch - if it has been set on the paper object. Otherwise work like PaperSize.Height except it returns doubles instead of ints.
        /// </summary>
        /// <param name="paperSize"></param>
        /// <returns></returns>
        public static double GetExactHeight(this PaperSize paperSize)
        {
            // -1 means never set, and GetOrCreateValue adds an empty entry even on reads. A stored
            // 826.77 is returned as is, while an unset paper returns Width, such as 827. Setting
            // -1 brings back the fallback.
            var result = table.GetOrCreateValue(paperSize).ExactHeight;

            if (result == -1)
                return paperSize.Height;

            return result;
        }
        /// <summary>
        /// Set the exact height of this paper in 100ths of an inch 
        /// </summary>
        /// <param name="paperSize">paper size</param>
        /// <param name="newValue">exact height of the paper in 100ths of an inch </param>
        public static void SetExactHeight(this PaperSize paperSize, double newValue)
        {
            table.GetOrCreateValue(paperSize).ExactHeight = newValue;
        }

        /// <summary>
        /// Get the exact width of this paper in 100ths of an inch - if it has been set on the paper object. Otherwise work like PaperSize.Width except it returns doubles instead of ints.
        /// </summary>
        /// <param name="paperSize"></param>
        /// <returns></returns>
        public static double GetExactWidth(this PaperSize paperSize)
        {
            var result = table.GetOrCreateValue(paperSize).ExactWidth;

            if (result == -1)
                return paperSize.Width;

            return result;
        }

        /// <summary>
        /// Set the exact width of this paper in 100ths of an inch 
        /// </summary>
        /// <param name="paperSize">paper size</param>
        /// <param name="newValue">exact width of the paper in 100ths of an inch </param>
        public static void SetExactWidth(this PaperSize paperSize, double newValue)
        {
            table.GetOrCreateValue(paperSize).ExactWidth = newValue;
        }
    }
}

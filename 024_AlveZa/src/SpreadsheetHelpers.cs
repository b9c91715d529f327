using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;

namespace AlveZa
{
	public class SpreadsheetHelpers
	{
		private const string Base = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

		//ref:http://stackoverflow.com/questions/181596/how-to-convert-a-column-number-eg-127-into-an-excel-column-eg-aa
		/// <summary>Creates an Excel spreadsheet column name form the column number</summary>
		/// <param name="col">The column's 1-based number</param>
		/// <returns>The derived column name</returns>
		public static string ColumnName(uint col)
		{
			// Normalize to 0
			uint dividend = col - 1;

			// Column 0 wraps col - 1 to uint.MaxValue and throws as well. 18278 = 26 + 26² + 26³,
			// the last being "ZZZ".
			if (dividend > 18277)
				throw new Exception(String.Format(
					"ColumnName only supports column indexes in the range from 1 to {0}. Column {1} is outside that range.",
					18278, col));

			var columnName = String.Empty;

			//least significant char in base
			long modulo = dividend % Base.Length;
			columnName += Base[(int)modulo];
			// A second letter starts at column 27 ("AA") and a third at 703 ("AAA", dividend 702 =
			// 26 × 27). Example: 28 gives dividend 27, so "AB".
			if (dividend >= Base.Length)
			{
				modulo = ((dividend / Base.Length) - 1) % Base.Length;
				columnName = Base[(int)modulo] + columnName;
				if(dividend >= Base.Length * (Base.Length+1))
                {
					modulo = ((((dividend / Base.Length) - 1) / Base.Length) - 1) % Base.Length;
					columnName = Base[(int)modulo] + columnName;
				}
			}
			return columnName;
		}

	}
}

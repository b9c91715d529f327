/*
 * Guesses spreadsheet number and date display patterns from report values, and turns positional
 * text fields into page dimensions. ReportFormatInfo first learns the decimal point, thousand
 * separator and day/month order, either from the current culture (constructor) or from two hint
 * fields (Parse). GetNumberFormat then tries the value as a number, and failing that as a date, in
 * which case GetDateTimeFormat renders candidate .NET patterns until one reproduces the displayed
 * text and returns the matching Excel-style pattern. ReportPageSetup.Parse scales and rounds six
 * numeric fields into page size and margins. Both Parse methods ignore fields[0] and read the rest
 * by position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AlveZa;

namespace AlveZa
{
	public class ReportHelper
	{
		public static readonly decimal MARGIN_TOP_ADJUST = -0.02M;
		public static readonly decimal MARGIN_LEFT_ADJUST = -0.035M;
		/// <summary>
		/// Holds the separators and day/month order that every parse and format guess below depends
		/// on; they are public, mutable fields.
		/// </summary>
		public class ReportFormatInfo
		{
			/// <summary>
			/// Fallbacks used when a hint has no characters besides ones (decimal point), or fewer
			/// than two (thousand separator).
			/// </summary>
			const string defaultDecimalPoint = ".";
			const string defaultThousandSeparator = "";
			const bool defaultIsMDY = true;
			public String DecimalPoint;
			public String ThousandSeparator;
			public Boolean IsMDY;

			/// <summary>
			/// Formats fixed samples under the current culture: US English gives '11,111.1' and
			/// '11/22/3333', which yield '.', ',' and month-first, while a culture writing
			/// '22.11.3333' yields day-first.
			/// </summary>
			public ReportFormatInfo()
			{
				//set default format info from the current culture
				String numberFormat = (11111.1M).ToString("#,##0.0",System.Globalization.CultureInfo.CurrentCulture);
				String dateFormat = new DateTime(3333,11,22).ToString("d",System.Globalization.CultureInfo.CurrentCulture);
				this.DecimalPoint = GetDecimalPoint(numberFormat);
				this.ThousandSeparator = GetThousandSeparator(numberFormat);
				this.IsMDY = GetIsMDY(dateFormat);
			}
			/// <summary>
			/// Reads fields[1] and fields[2] with the same rules as the culture samples and
			/// overwrites what the constructor took from the current culture; fewer than three
			/// fields throws IndexOutOfRangeException.
			/// </summary>
			public static ReportFormatInfo Parse(String[] fields)
			{
				int j = 1;
				ReportFormatInfo formatInfo = new ReportFormatInfo();
				String numberFormatHint = fields[j++];
				String dateFormatHint = fields[j++];
				formatInfo.DecimalPoint = GetDecimalPoint(numberFormatHint);
				formatInfo.ThousandSeparator = GetThousandSeparator(numberFormatHint);
				formatInfo.IsMDY = GetIsMDY(dateFormatHint);
				return formatInfo;
			}
			public static Boolean GetIsMDY(String formatHint)
			{
				// Month-first means the first '22' comes after the first '11': '11/22/3333' gives
				// 3 > 0 (true), '22.11.3333' gives 0 < 3 (false), and '3333-11-22' gives 8 > 5
				// (also true).
				int hintDay = formatHint.IndexOf("22");
				int hintMonth = formatHint.IndexOf("11");
				int hintYear = formatHint.IndexOf("3333");
				return hintDay > hintMonth;
			}
			public static String GetDecimalPoint(String formatHint)
			{
				string decimalPoint = defaultDecimalPoint;
				// Deleting every '1' leaves only the separators, so '11,111.1' becomes ',.'; the
				// last one is the decimal point and the first is the thousand separator.
				string hintReplaced = formatHint.Replace("1", "");
				if(hintReplaced.Length > 0)
                {
					decimalPoint = hintReplaced.Last().ToString();
                }
				return decimalPoint;
			}
			public static String GetThousandSeparator(String formatHint)
			{
				string thousandSeparator = defaultThousandSeparator;
				string hintReplaced = formatHint.Replace("1", "");
				// Needs two characters so a lone decimal point, as left by '11111.1', is not
				// mistaken for a grouping mark.
				if (hintReplaced.Length > 1)
				{
					thousandSeparator = hintReplaced.First().ToString();
				}
				return thousandSeparator;
			}


			/// <summary>
			/// Cached in a static field, so the list is built once from the IsMDY of the first
			/// instance that reads it and is then shared by all instances.
			/// </summary>
			static List<String> _DateFormats;
			List<String> DateFormats
			{
				get
				{
					if (_DateFormats == null)
					{
						bool isMDY = this.IsMDY;
						_DateFormats = new List<string>();
						// Order decides which pattern wins when several render the same text:
						// 11/22/2015 matches both 'M/d/yyyy' and 'MM/dd/yyyy', and the earlier one
						// is returned. In .NET custom formats '/' stands for the culture's date
						// separator, so under a '.' culture these render like '22.11.2015'.
						_DateFormats.Add((isMDY ? "M" : "d") + "/" + (isMDY ? "d" : "M") + "/yy");
						_DateFormats.Add((isMDY ? "MM" : "dd") + "/" + (isMDY ? "dd" : "MM") + "/yy");
						_DateFormats.Add((isMDY ? "M" : "d") + "/" + (isMDY ? "d" : "M") + "/yyyy");
						_DateFormats.Add((isMDY ? "MM" : "dd") + "/" + (isMDY ? "dd" : "MM") + "/yyyy");
						_DateFormats.Add((isMDY ? "d" : "M") + "/" + (isMDY ? "M" : "d") + "/yy");
						_DateFormats.Add((isMDY ? "dd" : "MM") + "/" + (isMDY ? "MM" : "dd") + "/yy");
						_DateFormats.Add((isMDY ? "d" : "M") + "/" + (isMDY ? "M" : "d") + "/yyyy");
						_DateFormats.Add((isMDY ? "dd" : "MM") + "/" + (isMDY ? "MM" : "dd") + "/yyyy");

						_DateFormats.Add((isMDY ? "M" : "d") + "-" + (isMDY ? "d" : "M") + "-yy");
						_DateFormats.Add((isMDY ? "MM" : "dd") + "-" + (isMDY ? "dd" : "MM") + "-yy");
						_DateFormats.Add((isMDY ? "M" : "d") + "-" + (isMDY ? "d" : "M") + "-yyyy");
						_DateFormats.Add((isMDY ? "MM" : "dd") + "-" + (isMDY ? "dd" : "MM") + "-yyyy");
						_DateFormats.Add((isMDY ? "d" : "M") + "-" + (isMDY ? "M" : "d") + "-yy");
						_DateFormats.Add((isMDY ? "dd" : "MM") + "-" + (isMDY ? "MM" : "dd") + "-yy");
						_DateFormats.Add((isMDY ? "d" : "M") + "-" + (isMDY ? "M" : "d") + "-yyyy");
						_DateFormats.Add((isMDY ? "dd" : "MM") + "-" + (isMDY ? "MM" : "dd") + "-yyyy");

						// Month names come from the current culture.
						_DateFormats.Add("MMMM d, yyyy");
						_DateFormats.Add("MMMM dd, yyyy");
						_DateFormats.Add("d. MMMM yyyy");
						_DateFormats.Add("dd. MMMM yyyy");
						_DateFormats.Add("d MMMM, yyyy");
						_DateFormats.Add("dd MMMM, yyyy");
						_DateFormats.Add("d MMMM yyyy");
						_DateFormats.Add("dd MMMM yyyy");
					}
					return _DateFormats;
				}
			}
			static Dictionary<String, String> _TimeFormats;
			Dictionary<String, String> TimeFormats
			{
				get
				{
					if (_TimeFormats == null)
					{
						_TimeFormats = new Dictionary<string, string>();
						_TimeFormats.Add("HH:mm:ss", "HH:mm:ss");
						// 't' renders only the first character of the AM/PM designator, so
						// '2:30:00 P' matches this key but not the 'tt' one.
						_TimeFormats.Add("h:mm:ss t", "h:mm:ss A/P");
						_TimeFormats.Add("h:mm:ss tt", "h:mm:ss AM/PM");
						_TimeFormats.Add("hh:mm:ss t", "hh:mm:ss A/P");
						_TimeFormats.Add("hh:mm:ss tt", "hh:mm:ss AM/PM");
						_TimeFormats.Add("HH:mm", "HH:mm");
						_TimeFormats.Add("h:mm t", "h:mm A/P");
						_TimeFormats.Add("h:mm tt", "h:mm AM/PM");
						_TimeFormats.Add("hh:mm t", "hh:mm A/P");
						_TimeFormats.Add("hh:mm tt", "hh:mm AM/PM");
					}
					return _TimeFormats;
				}
			}
			public String GetDateTimeFormat(String baseValue, String type)
			{
				baseValue = baseValue.Trim();
				DateTime result;
				String baseDateTime = baseValue;
				String baseSuffix = baseValue;
				if (type == "Date" || type == "DateTime")
				{
					if (String.IsNullOrEmpty(baseValue))
					{
						baseDateTime = "";
						baseSuffix = "";
					}
					else
					{
						//tricky: the nav xml date value is extended with weekday and time zone on second position
						// 2015-05-21+03:00 Fri
						if (baseValue.Length >= 19)
						{
							// Characters 0-18 hold the parsable timestamp, index 19 is skipped and
							// the displayed text starts at index 20; a value of 19 or 20
							// characters keeps the whole string as the suffix.
							baseDateTime = baseValue.Substring(0, 19);
						}
						if (baseValue.Length > 20)
						{
							baseSuffix = baseValue.Substring(20);
						}
					}
				}

				{
					// TryParse uses the current culture. An exact match returns the date pattern;
					// a prefix match tries each time pattern after a space or ', '. Under US
					// English the suffix '5/21/2015 2:30 PM' fails 'M/d/yy' ('5/21/15') and
					// 'MM/dd/yy', then 'M/d/yyyy' is a prefix and the 'h:mm tt' key gives '2:30
					// PM', returning 'M/d/yyyy h:mm AM/PM'.
					if (DateTime.TryParse(baseDateTime, out result))
					{
						foreach (var dateformat in this.DateFormats)
						{
							String datestring = result.ToString(dateformat);
							if (baseSuffix.StartsWith(datestring))
							{
								if (baseSuffix == datestring)
								{
									return dateformat;
								}
								foreach (var timeformat in this.TimeFormats.Keys)
								{
									//left side is .Net, right is Excel
									String timestring = result.ToString(timeformat);
									if (baseSuffix == datestring + " " + timestring)
									{
										return dateformat + " " + this.TimeFormats[timeformat];
									}
									if (baseSuffix == datestring + ", " + timestring)
									{
										return dateformat + ", " + this.TimeFormats[timeformat];
									}
								}
							}
						}

						// Reached when no date pattern matched, so text shown as a time only, such
						// as '14:30', returns the time pattern ('HH:mm') alone.
						foreach (var timeformat in this.TimeFormats.Keys)
						{
							String timestring = result.ToString(timeformat);
							if (baseSuffix == timestring)
							{
								return TimeFormats[timeformat];
							}
						}
					}

					// Fallback when nothing matched or parsing failed; a failed TryParse leaves
					// result at DateTime.MinValue (day 1, midnight), giving just 'M/d/yyyy' or
					// 'd/M/yyyy'. Day is never below 1, so the date part is always present, and
					// 'hh:mm:ss' is added only for a nonzero time.
					String sDateFormat = "";
					Boolean isMDY = this.IsMDY;
					if (result.Day > 0)
					{
						sDateFormat = sDateFormat + (isMDY ? "M" : "d")+ "/" + (isMDY ? "d" : "M") + "/yyyy";
					}
					if (result.Second > 0 || result.Minute > 0 || result.Hour > 0)
					{
						if (!String.IsNullOrEmpty(sDateFormat))
						{

							sDateFormat = sDateFormat + " ";
						}
						sDateFormat = sDateFormat + "hh:mm:ss";
					}

					return sDateFormat;
				}
			}

			public String GetNumberFormat(String value, String type)
			{
				decimal resultNumber;
				DateTime resultDate;

				String numberFormat = "";
				if(type == "Decimal")
                {
					// For Decimal values the text after the first comma is the format part:
					// '1234.5,#,##0.00' gives '#,##0.00', and without a comma the format stays
					// empty.
					int p = value.IndexOf(",");
					if (p >= 0)
					{
						value.Substring(0, p);
						numberFormat = value.Substring(p + 1);
					}
                }
                else
                {
					numberFormat = value;
				}

				// Number parsing is tried before date parsing, so text like '2015' is treated as a
				// number.
				if (TryParseDecimal(value,type,out resultNumber))
				{
					//build like "#,##0.00"
					String pattern = numberFormat;
					if (!String.IsNullOrEmpty(this.ThousandSeparator))
					{
						// Separators become the markers 't' and 'd' so the regex works for any
						// culture: with ',' and '.' the pattern '1,234.50' becomes '1t234d50'.
						pattern = pattern.Replace(this.ThousandSeparator, "t");
					}
					if (!String.IsNullOrEmpty(this.DecimalPoint))
					{
						pattern = pattern.Replace(this.DecimalPoint, "d");
					}
					//significant digits
					int significance = 0;	
					// 'd50' matches with length 3, and dropping the marker leaves 2 decimals; when
					// nothing matches, Length is 0 and Math.Max keeps 0.
					Match matchInts = Regex.Match(pattern, @"d[0-9]+");
					if (matchInts != null)
					{
						significance = Math.Max(0, matchInts.Length - 1);//skip 'd' constant
					}
					Boolean separate = true;//hide separator for small numbers before 1000
					// Below 1000, grouping is always added; from 1000 up, it is added only if the
					// pattern showed a separator. '1t234d50' returns '#,##0.00', '1234' returns
					// '0' and '12.5' returns '#,##0.0'.
					if (resultNumber >= 1000)
					{
						separate = pattern.Contains("t");
					}
					return (separate ? "#,##" : "") + "0" + (significance > 0 ? "." + new string('0', significance) : "");
				}
				else if (TryParseDate(value, type, out resultDate))
				{
					return GetDateTimeFormat(value, type);
				}
				return "";
			}
			/// <summary>
			/// Cuts the value to the same 19 characters GetDateTimeFormat parses, but without
			/// trimming first; null or empty returns false with MinValue.
			/// </summary>
			public static Boolean TryParseDate(String value, String type,out DateTime result)
			{
				if (String.IsNullOrEmpty(value))
				{
					result = DateTime.MinValue;
					return false;
				}
				if (type == "Date" || type == "DateTime")
				{
					if (value.Length >= 19)
					{
						//tricky: the nav xml date value is extended with weekday and time zone on second position
						// 2015-05-21+03:00 Fri
						value = value.Substring(0, 19);
					}
				}
				return DateTime.TryParse(value, out result);

			}


			public Boolean TryParseDecimal(String value, String type, out decimal result)
			{
				bool isParseDecimalOK;
				String formattedValue = value;
				//parse decimal part
				if (type == "Decimal")
				{
					//decimal part: parse and zero out the format notation in value, ignore it
					formattedValue = formattedValue.Split(new char[] { ',' })[0];
					// Only the text before the first comma is parsed, with the invariant culture
					// and NumberStyles.Any, so '.' is the decimal point and whitespace, signs or
					// exponents are accepted.
					isParseDecimalOK = decimal.TryParse(formattedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out result);

				}
				
                else
                {
					// Other types are converted to invariant form: with '.' grouping and ','
					// decimals, '1.234,5' becomes '1234.5'. Only a leading sign and a decimal
					// point are allowed, so spaces, exponents or text fail.
					if (!String.IsNullOrEmpty(this.ThousandSeparator))
					{
						formattedValue = formattedValue.Replace(this.ThousandSeparator, "");
					}
					if (!String.IsNullOrEmpty(this.DecimalPoint))
					{
						formattedValue = formattedValue.Replace(this.DecimalPoint, ".");
					}
					isParseDecimalOK = decimal.TryParse(formattedValue,NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture, out result);

				}
				return isParseDecimalOK;
			}

		}

		public class ReportPageSetup
		{
			public decimal PageWidth;
			public decimal PageHeight;
			public decimal TopMargin;
			public decimal BottomMargin;
			public decimal RightMargin;
			public decimal LeftMargin;
			public Boolean Landscape;
			public String PaperName;
			public static ReportPageSetup Parse(String[] fields, int precisionDecimals)
			{
				const float TWIP_PRECISION = 0.01f;
				float tw = TWIP_PRECISION;
				ReportPageSetup setup = new ReportPageSetup();
				int j = 1;
				// Each of fields[1] to fields[6] is parsed as an invariant float, scaled by 0.01
				// and rounded, so '1190' gives 11.9 and the float noise in the product is removed.
				// A malformed number throws FormatException, and fewer than eight fields throw
				// IndexOutOfRangeException.
				decimal pageWidth = (decimal)Math.Round((float.Parse(fields[j++], CultureInfo.InvariantCulture) * tw),precisionDecimals);
				decimal pageHeight = (decimal)Math.Round((float.Parse(fields[j++], CultureInfo.InvariantCulture) * tw), precisionDecimals);
				decimal topMargin = (decimal)Math.Round((float.Parse(fields[j++], CultureInfo.InvariantCulture) * tw), precisionDecimals);
				decimal bottomMargin = (decimal)Math.Round((float.Parse(fields[j++], CultureInfo.InvariantCulture) * tw), precisionDecimals);
				decimal rightMargin = (decimal)Math.Round((float.Parse(fields[j++], CultureInfo.InvariantCulture) * tw), precisionDecimals);
				decimal leftMargin = (decimal)Math.Round((float.Parse(fields[j++], CultureInfo.InvariantCulture) * tw), precisionDecimals);
				// Landscape only for the exact, case-sensitive text 'True'; fields[8], the paper
				// name, is optional.
				Boolean isLandscape = fields[j++] == "True";
				String paperName = fields.Length > j ? fields[j++] : String.Empty;

				setup.Landscape = isLandscape;
				// In landscape the first two values are swapped, so PageWidth takes the second
				// field; margins are kept as given.
				if (isLandscape)
				{
					setup.PageWidth = pageHeight;
					setup.PageHeight = pageWidth;
				}
				else
				{
					setup.PageWidth = pageWidth;
					setup.PageHeight = pageHeight;
				}
				setup.TopMargin = topMargin;
				setup.BottomMargin = bottomMargin;
				setup.RightMargin = rightMargin;
				setup.LeftMargin = leftMargin;

				setup.PaperName = paperName;

				return setup;
			}

		}

	}

}

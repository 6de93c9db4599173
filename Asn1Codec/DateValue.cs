/*
 * Wraps a DateTime and converts it to and from text and Unix milliseconds. Parsing tries
 * FormatStrings with en-US names, and retries once after turning a trailing zone abbreviation into
 * a numeric offset. On Windows it can also shift the result by an hour when its daylight saving
 * state differs from the current one. Formatting removes the colon from offsets, and every parse
 * or format failure surfaces as ErrorCodeException 202.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace Asn1Codec
{
	sealed class DateValue
	{
		/// <summary>
		/// Formats the current local time; an empty format gives the general "G" pattern.
		/// </summary>
		public static string FormatNow(string s)
		{
			return new DateValue().Format(s);
		}

		/// <summary>
		/// Parses with the default formats and always applies the daylight saving correction.
		/// </summary>
		internal static DateTime ParseDate(string s)
		{
			return ParseDateAdjusted(s, true);
		}

		internal static DateTime ParseDateAdjusted(string s, bool FixDST)
		{
			return ParseDateWithFormats(s, FormatStrings, FixDST);
		}

		/// <summary>
		/// Any exception raised inside, including from the retry, is replaced by ErrorCodeException
		/// 202.
		/// </summary>
		internal static DateTime ParseDateWithFormats(string s, string[] formats, bool FixDST)
		{
			try
			{
				DateTime result;
				/* Parse with the known formats first. */
				try
				{
					result = DateTime.ParseExact(s, formats, alt, DateTimeStyles.AllowWhiteSpaces);
				}
				catch (Exception E)
				{

					/* Convert time zone abbreviations into numeric offsets. */
					string[] Pairs = {"ACDT", "+10:30",
								"ACST", "+09:30",
								"ADT", "-03:00",
								"AEDT", "+11:00",
								"AEST", "+10:00",
								"AHDT", "-09:00",
								"AHST", "-10:00",
								"AST", "-04:00",
								"AT", "-02:00",
								"AWDT", "+09:00",
								"AWST", "+08:00",
								"BAT", "+03:00",
								"BDST", "+02:00",
								"BET", "-11:00",
								"BST", "-03:00",
								"BT", "+03:00",
								"BZT2", "-03:00",
								"CADT", "+10:30",
								"CAST", "+09:30",
								"CAT", "-10:00",
								"CCT", "+08:00",
								"CDT", "-05:00",
								"CED", "+02:00",
								"CET", "+01:00",
								"CEST", "+02:00",
								"CST", "-06:00",
								"EAST", "+10:00",
								"EDT", "-04:00",
								"EED", "+03:00",
								"EET", "+02:00",
								"EEST", "+03:00",
								"EST", "-05:00",
								"FST", "+02:00",
								"FWT", "+01:00",
								"GMT", "+00:00",
								"GST", "+10:00",
								"HDT", "-09:00",
								"HST", "-10:00",
								"IDLE", "+12:00",
								"IDLW", "-12:00",
								"IST", "+05:30",
								"IT", "+03:30",
								"JST", "+09:00",
								"JT", "+07:00",
								"MDT", "-06:00",
								"MED", "+02:00",
								"MET", "+01:00",
								"MEST", "+02:00",
								"MEWT", "+01:00",
								"MST", "-07:00",
								"MT", "+08:00",
								"NDT", "-02:30",
								"NFT", "-03:30",
								"NT", "-11:00",
								"NST", "+06:30",
								"NZ", "+11:00",
								"NZST", "+12:00",
								"NZDT", "+13:00",
								"NZT", "+12:00",
								"PDT", "-07:00",
								"PST", "-08:00",
								"ROK", "+09:00",
								"SAD", "+10:00",
								"SAST", "+09:00",
								"SAT", "+09:00",
								"SDT", "+10:00",
								"SST", "+02:00",
								"SWT", "+01:00",
								"USZ3", "+04:00",
								"USZ4", "+05:00",
								"USZ5", "+06:00",
								"USZ6", "+07:00",
								"UT", "-00:00",
								"UTC", "-00:00",
								"UZ10", "+11:00",
								"WAT", "-01:00",
								"WET", "-00:00",
								"WST", "+08:00",
								"YDT", "-08:00",
								"YST", "-09:00",
								"ZP4", "+04:00",
								"ZP5", "+05:00",
								"ZP6", "+06:00",
								"Z", "+00:00"};

					int P = 0;
					bool found = false;
					// Pairs hold abbreviation and offset in alternate slots, so P steps by 2 and
					// the first match wins.
					for (P = 0; P < Pairs.Length; P += 2)
					{
						// The suffix test is case-insensitive, and the abbreviation must be the
						// whole string or follow a non-letter, so "CEST" is never taken as "EST".
						if (s.ToUpper().EndsWith(Pairs[P], StringComparison.Ordinal) && (s.Length == Pairs[P].Length || !char.IsLetter(s[s.Length - Pairs[P].Length - 1])))
						{
							found = true;
							break;
						}
					}
					if (found)
					{
						// For example "10:00:00 EST" becomes "10:00:00 -05:00", which the zzz
						// formats can read.
						s = s.Substring(0, s.Length - Pairs[P].Length) + Pairs[P + 1];
						result = DateTime.ParseExact(s, formats, alt, DateTimeStyles.AllowWhiteSpaces);
					}
					else
					{
						// With no known abbreviation the original parse error is rethrown, and the
						// outer handler turns it into code 202.
						throw E;
					}
				}

				if (FixDST)
				{
					// The registry lookup is skipped when running on Mono outside Windows.
					if (!SecurityProviderBase.IsMonoNonWindows())
					{
						/* Unless dynamic daylight time is disabled, shift the result when its daylight saving state differs from the current one. */
						try
						{
							RegistryKey regKey1 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\TimeZoneInformation");
							if (regKey1 != null)
							{
								// A missing value counts as 0, so the shift is applied unless the
								// value is exactly 1.
								bool disableDST = (int)regKey1.GetValue("DynamicDaylightTimeDisabled", 0) == 1; /* If not specified then is FALSE) */
								if (!disableDST)
								{
									TimeZone currentLocalTimeZone = TimeZone.CurrentTimeZone;
									// A time in daylight saving read while the clock is on
									// standard time loses an hour; the opposite case gains one.
									if (currentLocalTimeZone.IsDaylightSavingTime(result)
									  && !currentLocalTimeZone.IsDaylightSavingTime(DateTime.Now))
									{
										result = result.AddHours(-1.0);
									}
									else if (!currentLocalTimeZone.IsDaylightSavingTime(result)
									  && currentLocalTimeZone.IsDaylightSavingTime(DateTime.Now))
									{
										result = result.AddHours(+1.0);
									}
								}
								regKey1.Close();
							}
						}
						catch {/* Just ignore if we can't do anything. */};
					}
				}


				return result;
			}
			catch (Exception e)
			{

				throw new ErrorCodeException(202, "Date string is in an unknown format.");
			}


		}

		/// <summary>
		/// Formats with en-US names, then passes the text to PatternMatcher.O with a pattern for
		/// signed hh:mm offsets and a replacement that joins its two groups.
		/// </summary>
		internal static string FormatWithOffset(DateTime c, string format)
		{
			try
			{
				string old = c.ToString(format, alt);
				return PatternMatcher.O(old, "([+-]\\d\\d):(\\d\\d)", "$1$2");
			}
			catch (Exception E)
			{

				throw new ErrorCodeException(202, "Could not understand date format string.");
			}


		}

		public static string FormatDefault()
		{
			return FormatNow("");
		}

		public static DateValue Create()
		{
			return new DateValue();
		}

		public DateValue()
		  : this(DateTime.Now)
		{
		}

		public DateValue(DateTime f)
		{
			value = f;
		}

		/// <summary>
		/// Counts milliseconds from the Unix epoch in UTC and then converts to local time, so 0
		/// gives the epoch in the machine's zone.
		/// </summary>
		public DateValue(long l)
		{
			DateTime utcEpoch = new DateTime(1970, 1, 1, 00, 00, 00, DateTimeKind.Utc);
			utcEpoch = utcEpoch.AddMilliseconds(l);
			value = utcEpoch.ToLocalTime();
		}

		public override string ToString()
		{
			return Format("MM/dd/yyyy HH:mm:ss");
		}

		public string Format(string format)
		{
			return FormatWithOffset(GetDate(), format);
		}

		public DateTime GetDate()
		{
			return value;
		}

		public long ToUnixMilliseconds()
		{
			DateTime utcEpoch = new DateTime(1970, 1, 1, 00, 00, 00, DateTimeKind.Utc);
			// The cast to long drops fractional milliseconds.
			long l = (long)(value.ToUniversalTime() - utcEpoch).TotalMilliseconds;
			return l;
		}

		/// <summary>
		/// Changes this instance in place and returns it so calls can be chained.
		/// </summary>
		public DateValue AddSeconds(int i)
		{
			value = value.AddSeconds(i);
			return this;
		}

		public int CompareDates(DateValue other)
		{
			return GetDate().CompareTo(other.GetDate());
		}

		private DateTime value;
		/// <summary>
		/// Shared, writable list used by ParseDate; a string only has to match one entry, and it
		/// also holds standard specifiers such as "R" and "s".
		/// </summary>
		public static string[] FormatStrings = { "ddd, d MMM yy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm:ss zzz", "d MMM yy HH:mm:ss zzz", "d MMM yyyy HH:mm:ss zzz", "MM/dd/yyyy HH:mm:ss", "ddd, d MMM yy HH:mm:ss zz", "ddd, d MMM yyyy HH:mm:ss zz", "ddd, d MMM yy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm:ss zzz", "ddd, d MMM yy HH:mm:ss z", "ddd, d MMM yyyy HH:mm:ss z", "ddd, dd MMM yyyy HH:mm:ss 'GMT'", "dddd, MMMM dd, yyyy h:mm:ss tt" , "dddd, MMMM dd yyyy h:mm tt" , "R" , "s" , "U" , "u" , "G" , "g" , "F" , "f" , "yyMMddHHmmssZ" , "yyyyMMddHHmmssZ" , "yyMMddHHmmsszzzz" , "yyyyMMddHHmmsszzzz" , "yyyyMMddHHmmssffff" , "dd-MMM-yyyy HH:mm:ss"}; /* Include RFC822 and ODBC Canonical formats. */
		/// <summary>
		/// Fixed en-US names make parsing and formatting independent of the machine's culture.
		/// </summary>
		private static System.Globalization.DateTimeFormatInfo alt = new System.Globalization.CultureInfo("en-US").DateTimeFormat;
	    private static DateTime zeroDate = new DateTime(0);
	}
}

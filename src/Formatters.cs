/*
 * Turns raw stored values into display strings: addresses, phone numbers, SSNs, dates,
 * epoch-millisecond times, heights, minute counts, money, distances and weights. Locale-aware
 * methods fetch a locale by code through Locales and read its date format or unit label, while
 * FormatMoney uses the current locale's currency symbol. The date and time methods return an empty
 * string on empty input, a null-timestamp marker or a conversion exception. No state is shared, so
 * calls can come in any order.
 */
using System;
using System.Collections.Generic;
using MauiRouteApp.Datatier.Maindefs;
using MauiRouteApp.Datatier;

namespace MauiRouteApp
{
    public static class Formatters
	{

		public static  string FormatAddress(Address address, bool twoLine, string localeCode = "")
		{
			// Only one-line output may reuse the stored formattedAddress; two-line US output is
			// always rebuilt from its parts.
			if (!twoLine && !string.IsNullOrWhiteSpace(address.formattedAddress))
			{
				return address.formattedAddress;
			}

			if (localeCode == "US")
			{
				List<string> addressLines = new List<string>(), combinedCityStateZip = new List<string>();
				if (!string.IsNullOrWhiteSpace(address.streetNumber))
					addressLines.Add(address.streetNumber);
				if (!string.IsNullOrWhiteSpace(address.route))
					addressLines.Add(address.route);
				if (!string.IsNullOrWhiteSpace(address.locality))
					combinedCityStateZip.Add(address.locality); //city
				if (!string.IsNullOrWhiteSpace(address.adminLevel1))
					combinedCityStateZip.Add(address.adminLevel1); //state
				if (!string.IsNullOrWhiteSpace(address.postalCode))
					combinedCityStateZip.Add(address.postalCode); //zip

				// One-line output puts ", " after the last street part when a city line follows, so
				// "12", "Main St" joins as "12 Main St, Springfield IL 62701"; two-line output puts
				// the comma after the city instead.
				if (!twoLine && addressLines.Count > 0 && combinedCityStateZip.Count > 0)
					addressLines[addressLines.Count - 1] += ", ";
				else if (twoLine && combinedCityStateZip.Count > 0)
					combinedCityStateZip[0] += ",";

				// Two-line output gives "12 Main St" and "Springfield, IL 62701" on separate
				// lines; when only one group has parts, that group is returned alone with no
				// separator.
				if (addressLines.Count > 0 && combinedCityStateZip.Count > 0)
					return string.Join(" ", addressLines) + (twoLine ? "\n" : "") + string.Join(" ", combinedCityStateZip);
				else if (addressLines.Count > 0)
					return string.Join(" ", addressLines);
				else if (combinedCityStateZip.Count > 0)
					return string.Join(" ", combinedCityStateZip);
				else
					return "";
			}
			else
			{
				// Any other locale code, including the default empty one, returns formattedAddress
				// even when two lines were asked for.
				return address.formattedAddress;
			}
		}

		public static  string FormatDistance(long raw, string localeCode = "")
		{
			return $"{Fixed.Unscale(raw)} {Locales.GetLocale(localeCode).DistanceShortDescription}";
		}

		/// <summary>
		/// Ten characters become "(555) 555-5555" and eleven become "+1 (555) 555-5555", with the
		/// first character as the country code; other lengths come back unchanged, and the
		/// characters are not checked to be digits.
		/// </summary>
		public static string FormatPhone(string raw)
		{
			//turn 5555555555 => (555) 555-5555
			if (raw.Length == 10)
				return $"({raw.Substring(0, 3)}) {raw.Substring(3, 3)}-{raw.Substring(6, 4)}";
			else if (raw.Length == 11)
				return $"+{raw.Substring(0, 1)} ({raw.Substring(1, 3)}) {raw.Substring(4, 3)}-{raw.Substring(7, 4)}";
			else
				return raw;
		}

		public static string FormatSSN(string raw, bool masked = true, bool failGracefully = false)
		{
			// A length other than nine yields an empty string unless failGracefully is set, in
			// which case the partial value is split as far as it reaches.
			if (raw.Length != 9 && !failGracefully)
				return "";

			if (raw.Length == 9 && masked)
				return $"xxx-xx-{raw.Substring(5, 4)}";

			// Groups are cut at 3 and 5, so "1234567" unmasked gives "123-45-67" and masked gives
			// "xxx-xx-67".
			List<string> ssnParts = new List<string>();
			if (raw.Length >= 3)
				ssnParts.Add(raw.Substring(0, 3));
			else if (raw.Length > 0)
				ssnParts.Add(raw.Substring(0, raw.Length));

			if (raw.Length >= 5)
				ssnParts.Add(raw.Substring(3, 2));
			else if (raw.Length > 3)
				ssnParts.Add(raw.Substring(3, raw.Length - 3));

			if (raw.Length >= 9)
				ssnParts.Add(raw.Substring(5, 4));
			else if (raw.Length > 5)
				ssnParts.Add(raw.Substring(5, raw.Length - 5));

			if (!masked)
				return string.Join("-", ssnParts);
			else
			{
				if (ssnParts.Count >= 1)
					ssnParts[0] = new string('x', ssnParts[0].Length);
				if (ssnParts.Count >= 2)
					ssnParts[1] = new string('x', ssnParts[1].Length);
				return string.Join("-", ssnParts);
			}
		}

		public static string FormatDate(string raw, string localeCode)
		{
			if (string.IsNullOrEmpty(raw) || raw == "")
				return "";

			var locale = Locales.GetLocale(localeCode);
			try
			{
				// The locale's ShortDateFormat is spliced into the format item; an exception from
				// parsing or formatting yields an empty string.
				return string.Format("{0:" + locale.ShortDateFormat + "}", Utils.DateStringToDateTime(raw));
			}
			catch
			{
				return "";
			}
		}

		public static string FormatHeight(long raw)
		{
			// Treats raw as inches: 70 gives feet 5 and inches 10, shown as 5' 10".
			double feet = Math.Floor(raw / 12d);
			double inches = raw - (feet * 12);
			return feet.ToString() + "' " + inches.ToString() + "\"";
		}

		public static string FormatMinutes(long minutes, string format = "{0}:{1}")
		{
			// 125 gives hours 2 and minutes 5, padded to "02:05"; padding never shortens, so 6000
			// gives "100:00".
			double hours = Math.Floor(minutes / 60.0);
			string hoursString = hours.ToString();
			string minutesString = (minutes - (hours * 60.0)).ToString();

			return string.Format(format,
				hoursString.PadLeft(2, '0'),
				minutesString.PadLeft(2, '0')
			);
		}

		public static string FormatMoney(double amount)
		{
			// Splits the default ToString text on '.': 12.5 gives 12.50 after the symbol, 7 gives
			// 7 with no cents, and 3.14159 is cut to 3.14 rather than rounded.
			var split = amount.ToString().Split('.');

	

			if (split.Length == 1)
				//no cents
				return Locales.GetCurrentLocale().CurrencySymbol + split[0];

			if (split[1].Length == 0)
				return Locales.GetCurrentLocale().CurrencySymbol + split[0];

			if (split[1].Length == 1)
				return $"{Locales.GetCurrentLocale().CurrencySymbol}{split[0]}.{split[1]}0";

			return Locales.GetCurrentLocale().CurrencySymbol + split[0] + "." + split[1].Substring(0, 2);
		}

		public static string FormatTime(long raw, bool withAmPm = true)
		{
			// raw is milliseconds since the Unix epoch in UTC, shown in device local time on a
			// 12-hour clock; unlike FormatTimestamp, zero is formatted rather than blanked.
			if (raw == Constants.nullTimestamp)
				return "";

			try
			{
				DateTime dateTime;
				DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
				utc = utc.AddMilliseconds(raw);
				dateTime = utc.ToLocalTime();
				return string.Format(withAmPm ? "{0:hh:mm tt}" : "{0:hh:mm}", dateTime);
			}
			catch
			{
				return "";
			}

		}

		public static string FormatTimestamp(string localeCode, long raw)
		{
			if (raw == 0 || raw == Constants.nullTimestamp)
				return "";

			var locale = Locales.GetLocale(localeCode);

			try
			{
				DateTime dateTime;
				DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
				utc = utc.AddMilliseconds(raw);
				dateTime = utc.ToLocalTime();
				return string.Format("{0:" + locale.ShortDateFormat + " hh:mm tt}", dateTime);
			}
			catch
			{
				return "";
			}

		}

		public static string FormatWeight(long raw, string localeCode = "")
		{
			return $"{Fixed.Unscale(raw)} {Locales.GetLocale(localeCode).WeightShortDescription}";
		}
	}
}

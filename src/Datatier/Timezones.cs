//TimeZoneInfo is not supported by Maui iOS yet, so we roll our own.
//TimeZoneInfo class: https://learn.microsoft.com/en-us/dotnet/api/system.timezoneinfo?view=net-8.0#methods
//TimeZoneInfo not supported by Maui iOS: https://stackoverflow.com/questions/58768187/maui-time-zones-convert-to-dst
//Cross-platform time zone issues: https://stackoverflow.com/a/7908789
/*
Possible implementation of TimeZoneInfo and C#:
https://stackoverflow.com/questions/4472926/abbreviation-for-time-zone


See what displayed time zone abbreviations correspond to in terms of tz:
https://stackoverflow.com/questions/4771027/timezone-abbreviation-from-offset

US standard timezones:
https://unicode.org/repos/cldr-tmp/trunk/diff/supplemental/zone_tzid.html
https://unicode.org/repos/cldr-tmp/trunk/diff/supplemental/zone_tzid.html

Displayed abbrevations in terms of libphonenumber:
https://github.com/google/libphonenumber/blob/master-2.x/resources/carrier/en/1.txt

2025 time changes
2/9/1 @ 2 am - DST ON
11/2/1 @ 2 am - DST OFF
Time Changes for any year (where sunday can be: 0 (ignore), 1 (1st sunday), 2 (2nd sunday), or -1 (last sunday)):
MM/dd/hh - exact time (i.e. month: 3 day: 23 hour: 10)
MM/w/hh - for the sunday time(i.e. month: 3 Sunday: 2 hour: 10)
*/

namespace MauiRouteApp.Datatier;

/// <summary>
/// Provides standard US timezone classes along with methods to calculate daylight savings time (Summer Time).
/// Created because iOS does not yet support .NET TimeZoneInfo yet.
/// </summary>
public static class Timezones {
	private static string? _currentTimezoneCode;
	private static Dictionary<string, Timezone>? _timezones = new();

	static Timezones() {
		//Monthly date change for spring forward DST = 2nd Sunday in March @ 2am. Time changes from UTC-5 to UTC-4.
		Dst northAmericanDst = new();
		// The second Sunday of March at 2:00 starts DST and the first Sunday of November ends it,
		// with a one-hour shift; every North American zone with DST shares this one object.
		northAmericanDst.StartDstDate = DstDate.FromSunday(Months.March, 2, 0, DstSunday.Second);
		northAmericanDst.EndDstDate = DstDate.FromSunday(Months.November, 2, 0, DstSunday.First);
		northAmericanDst.AdjustmentMilliseconds = Utils.TimePartsToMilliseconds(1);

		//Summer time runs from the last Sunday in March @ 2am to the last Sunday in October @ 2am.
		Dst greenwichMeanDst = new();
		// GMT summer time runs from late March to late October.
		greenwichMeanDst.StartDstDate = DstDate.FromSunday(Months.March, 2, 0, DstSunday.Last);
		greenwichMeanDst.EndDstDate = DstDate.FromSunday(Months.October, 2, 0, DstSunday.Last);
		greenwichMeanDst.AdjustmentMilliseconds = Utils.TimePartsToMilliseconds(1);

		//Alaskan Standard Time - UTC-09:00
		_timezones[TimezoneCode.Akt] = new Timezone(TimezoneCode.Akt, "Alaskan");
		_timezones[TimezoneCode.Akt].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-9);
		_timezones[TimezoneCode.Akt].Dst = northAmericanDst;

		//Alaskan Standard Time - UTC-09:00
		_timezones[TimezoneCode.AktNo] = new Timezone(TimezoneCode.AktNo, "Alaskan (No DST)");
		_timezones[TimezoneCode.AktNo].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-9);

		//Atlantic Standard Time - UTC-04:00
		_timezones[TimezoneCode.At] = new Timezone(TimezoneCode.At, "Atlantic");
		_timezones[TimezoneCode.At].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-4);
		_timezones[TimezoneCode.At].Dst = northAmericanDst;

		//Atlantic Standard Time - UTC-04:00
		_timezones[TimezoneCode.AtNo] = new Timezone(TimezoneCode.AtNo, "Atlantic  (No DST)");
		_timezones[TimezoneCode.AtNo].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-4);

		//Central Standard Time - UTC-06:00
		_timezones[TimezoneCode.Ct] = new Timezone(TimezoneCode.Ct, "Central");
		_timezones[TimezoneCode.Ct].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-6);
		_timezones[TimezoneCode.Ct].Dst = northAmericanDst;

		//Central Standard Time - UTC-06:00
		_timezones[TimezoneCode.CtNo] = new Timezone(TimezoneCode.CtNo, "Central  (No DST)");
		_timezones[TimezoneCode.CtNo].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-6);

		//Eastern Standard Time - UTC-05:00
		_timezones[TimezoneCode.Et] = new Timezone(TimezoneCode.Et, "Eastern");
		_timezones[TimezoneCode.Et].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-5);
		_timezones[TimezoneCode.Et].Dst = northAmericanDst;

		//Eastern Standard Time - UTC-05:00
		_timezones[TimezoneCode.EtNo] = new Timezone(TimezoneCode.EtNo, "Eastern (No DST)");
		_timezones[TimezoneCode.EtNo].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-5);

		//Greenwich Mean Time - UTC
		_timezones[TimezoneCode.Gmt] = new Timezone(TimezoneCode.Gmt, "Greenwich Mean Time");
		_timezones[TimezoneCode.Gmt].UtcOffsetMilliseconds = 0;
		_timezones[TimezoneCode.Gmt].Dst = greenwichMeanDst;

		//Mountain Standard Time - UTC-07:00
		_timezones[TimezoneCode.Mt] = new Timezone(TimezoneCode.Mt, "Mountain");
		_timezones[TimezoneCode.Mt].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-7);
		_timezones[TimezoneCode.Mt].Dst = northAmericanDst;

		//Mountain Standard Time - UTC-07:00
		_timezones[TimezoneCode.MtNo] = new Timezone(TimezoneCode.MtNo, "Mountain (No DST)");
		_timezones[TimezoneCode.MtNo].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-7);

		//Newfoundland Standard Time - UTC-03:30
		_timezones[TimezoneCode.Nt] = new Timezone(TimezoneCode.Nt, "Newfoundland");
		_timezones[TimezoneCode.Nt].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-3, -30);
		_timezones[TimezoneCode.Nt].Dst = northAmericanDst;

		//Newfoundland Standard Time - UTC-03:30
		_timezones[TimezoneCode.NtNo] = new Timezone(TimezoneCode.NtNo, "Newfoundland (No DST)");
		_timezones[TimezoneCode.NtNo].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-3, -30);

		//Pacific Standard Time - UTC-08:00
		_timezones[TimezoneCode.Pt] = new Timezone(TimezoneCode.Pt, "Pacific");
		_timezones[TimezoneCode.Pt].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-8);
		_timezones[TimezoneCode.Pt].Dst = northAmericanDst;

		//Pacific Standard Time - UTC-08:00
		_timezones[TimezoneCode.PtNo] = new Timezone(TimezoneCode.PtNo, "Pacific (No DST)");
		_timezones[TimezoneCode.PtNo].UtcOffsetMilliseconds = Utils.TimePartsToMilliseconds(-8);

		//Coordinated Universal Time - UTC
		_timezones[TimezoneCode.Utc] = new Timezone(TimezoneCode.Utc, "UTC");
		_timezones[TimezoneCode.Utc].UtcOffsetMilliseconds = 0;

		// The current zone is set after the table is filled; the setter rejects codes missing from
		// it.
		SetCurrentTimezoneCode(TimezoneCode.Et);
	}

	public static Timezone GetCurrentTimezone() => GetTimezone(_currentTimezoneCode);

	/// <summary>
	/// Computes the transition instant for one year from the timestamp conversions; only whole
	/// hours are added for Sunday rules, so Minute is ignored there.
	/// </summary>
	private static long GetTimestampFromDstDate(int year, DstDate dstDate) {
		//1 day
		if(dstDate.DstSunday == DstSunday.None)
			return Utils.DateTimeToTimestamp(new DateTime(year, dstDate.Month, dstDate.Day, dstDate.Hour, dstDate.Minute, 0));
		//Nth Sunday
		else {
			var timestamp = GetTimestampOfNthSunday(
				Utils.DateTimeToTimestamp(new DateTime(year, dstDate.Month, 1)),
				dstDate.DstSunday
			);
			// 3600000 ms is one hour, so hour 2 adds 7200000 to the Sunday's midnight.
			return timestamp + 3600000 * dstDate.Hour;
		}
	}

	/// <summary>
	/// Returns a timestamp of the nth sunday of a given month and year.
	/// A pass 0 for the which parameter returns no sunday.
	/// A pass 1 or 2 returns the first or second sunday respectively.
	/// A pass -1 return the last sunday of the month.
	/// </summary>
	private static long GetTimestampOfNthSunday(long timestamp, int which) {
		var dt = Utils.TimestampToDateTime(timestamp);
		var year = dt.Year;
		var month = dt.Month;
		var daysInMonth = DateTime.DaysInMonth(year, month);

		//Get the last sunday
		var getLastSunday = () => {
			//Find all the sundays
			var sundayCount = 0;
			//Loop backwards because we need the last sunday of the month
			for(var i = daysInMonth; i > 0; i--) {
				var day = new DateTime(year, month, i);
				if(day.DayOfWeek == DayOfWeek.Sunday)
					sundayCount++;
				// Counting backwards, a count of 1 stops at the last Sunday; which is negative
				// here, hence Math.Abs.
				if(sundayCount == Math.Abs(which))
					return Utils.DateTimeToTimestamp(day);
			}
			return Utils.TimestampPositiveInfinity;
		};

		//Get the nth sunday
		var getNthSunday = () => {
			//Find all the sunday
			var sundayCount = 0;
			//Loop forwards to find the nth sunday of the month
			for(var i = 1; i <= daysInMonth; i++) {
				var day = new DateTime(year, month, i);
				if(day.DayOfWeek == DayOfWeek.Sunday)
					sundayCount++;
				if(sundayCount == Math.Abs(which))
					return Utils.DateTimeToTimestamp(day);
			}
			return Utils.TimestampPositiveInfinity;
		};

		//Return the nth sunday
		if(which > 0)
			return getNthSunday();

		//Return the last sunday
		if(which < 0)
			return getLastSunday();

		return Utils.TimestampPositiveInfinity;
	}

	/// <summary>
	/// Unknown or null codes fall back to GMT with a warning, not to the current zone.
	/// </summary>
	public static Timezone GetTimezone(string? timezoneCode) {
		if(timezoneCode == null || !_timezones!.ContainsKey(timezoneCode)) {
			Utils.Log(Utils.LogLevel.Warning, "Invalid timezone passed to timezones.getTimezone, returning GMT timezone");
			return _timezones![TimezoneCode.Gmt];
		}
		return _timezones![timezoneCode];
	}

	public static List<Timezone> GetTimezones() {
		var timezones = _timezones!.Values.ToList();
		// Sorted west to east by standard offset, ignoring DST.
		timezones.Sort((a, b) => a.UtcOffsetMilliseconds.CompareTo(b.UtcOffsetMilliseconds));
		return timezones;
	}

	/// <summary>
	/// Takes a UTC timestamp. The start and end are both inclusive; Dst is dereferenced without a
	/// check, so callers must pass a zone that has a Dst.
	/// </summary>
	public static bool IsDst(string timezoneCode, long timestamp) {
		var timezone = GetTimezone(timezoneCode);
		var year = Utils.TimestampToDateTime(timestamp).Year;
		// The rules give wall-clock times: the start on standard time, the end on summer time.
		var startTimestamp = GetTimestampFromDstDate(year, timezone.Dst!.StartDstDate) - timezone.UtcOffsetMilliseconds;
		var endTimestamp = GetTimestampFromDstDate(year, timezone.Dst!.EndDstDate) - timezone.UtcOffsetMilliseconds - timezone.Dst!.AdjustmentMilliseconds;
		// A start after the end in the same year would make this always false, so rules must not
		// span the new year.
		return (startTimestamp <= timestamp &&
			timestamp <= endTimestamp);
	}

	/// <summary>
	/// Invalid codes are logged and ignored, keeping the previous zone.
	/// </summary>
	public static void SetCurrentTimezoneCode(string? timezoneCode) {
		if(timezoneCode == null || !_timezones.ContainsKey(timezoneCode)) {
			Utils.Log(Utils.LogLevel.Warning, "Invalid timezone passed to timezones.setCurrentTimezoneCode");
			return;
		}
		_currentTimezoneCode = timezoneCode;
	}

	/// <summary>
	/// A class that stores DST data.
	/// </summary>
	public class Dst {
		public DstDate StartDstDate = null!;
		public DstDate EndDstDate = null!;
		/// <summary>
		/// Added on top of the standard offset while DST is active; one hour is 3600000 ms.
		/// </summary>
		public long AdjustmentMilliseconds = 0;
	}

	/// <summary>
	/// Stores information about a DST date.
	/// </summary>
	public class DstDate {
		public int Month = 0;
		public int Day = 0;
		public int Hour = 0;
		public int Minute = 0;
		/// <summary>
		/// Holds a DstSunday value: 0 uses Day, 1 or 2 the first or second Sunday, -1 the last.
		/// </summary>
		public int DstSunday = 0;

		public static DstDate FromDay(int month, int day, int hour, int minute) =>
			new() { Month = month, Day = day, Hour = hour, Minute = minute, };

		public static DstDate FromSunday(int month, int hour, int minute, int dstSunday) =>
			new() { Month = month, Hour = hour, Minute = minute, DstSunday = dstSunday, };
	}

	/// <summary>
	/// Stores information about a timezone.
	/// </summary>
	public class Timezone(string code, string name) {
		public string Code = code;
		public string Name = name;
		public Dst? Dst;
		public long UtcOffsetMilliseconds;

		/// <summary>
		/// Adjusts a timestamp that is in GMT+0 timezone to this timezone.
		/// </summary>
		public long GetLocalizedTime(long timestamp) {
			// The DST test runs on the input timestamp, so near a transition the hour added
			// depends on which side of the boundary that input lies.
			return timestamp + UtcOffsetMilliseconds + (
				Dst != null && Timezones.IsDst(Code, timestamp)
					? Dst.AdjustmentMilliseconds
					: 0
			);
		}


		/// <summary>
		/// Adjust a timestamp that is in this timezone to UTC.
		/// </summary>
		public long GetUtcTime(long timestamp) {
			// Here the DST test runs on the local timestamp read as standard time, so inside the
			// switching hour this can differ from the inverse of GetLocalizedTime.
			return timestamp - UtcOffsetMilliseconds - (
				Dst != null && Timezones.IsDst(Code, timestamp - UtcOffsetMilliseconds)
					? Dst.AdjustmentMilliseconds
					: 0
			);
		}
	}

	public static class DstSunday {
		public const int None = 0;
		public const int First = 1;
		public const int Second = 2;
		public const int Last = -1;
	}

	public static class Months {
		public const int January = 1;
		public const int February = 2;
		public const int March = 3;
		public const int April = 4;
		public const int May = 5;
		public const int June = 6;
		public const int July = 7;
		public const int August = 8;
		public const int September = 9;
		public const int October = 10;
		public const int November = 11;
		public const int December = 12;
	}

	public static class TimezoneCode {
		public const string Unknown = "";
		public const string Akt = "AKT";
		public const string AktNo = "AKT_NO";
		public const string At = "AT";
		public const string AtNo = "AT_NO";
		public const string Ct = "CT";
		public const string CtNo = "CT_NO";
		public const string Et = "ET";
		public const string EtNo = "ET_NO";
		public const string Gmt = "GMT";
		public const string GmtNo = "GMT_NO";
		public const string Mt = "MT";
		public const string MtNo = "MT_NO";
		public const string Nt = "NT";
		public const string NtNo = "NT_NO";
		public const string Pt = "PT";
		public const string PtNo = "PT_NO";
		public const string Utc = "UTC";
	}
}

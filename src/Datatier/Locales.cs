/*
 * Holds per-country display settings for CA, GB and US: date formats, currency, separators, unit
 * names and factors, phone prefix and address field labels. The static constructor builds them
 * once, along with a process-wide current locale code that starts as US. Lookups by code fall back
 * to the US locale and log a warning when the code is null or unknown, and country ids fall back
 * to US the same way. SetCurrentLocaleCode stores even an unknown code after warning, so later
 * current-locale lookups fall back to US instead of failing.
 */
namespace MauiRouteApp.Datatier;

public static class Locales {
	/// <summary>
	/// Maps a country id string to a locale code; GetLocaleCodeFromCountryId reads this map and
	/// returns US for any id not listed here.
	/// </summary>
	public static Dictionary<string, string> LocaleId = new() {
		//country guid //localeCode
		{ "4b96c4e1-fc88-444c-afe7-ad3b629bb842", LocaleCode.Ca },
		{ "b4147d3d-43aa-4f72-8241-3a79cd9951e4", LocaleCode.Gb },
		{ "f3854c2e-610d-4f74-8fd6-c17f31d40d35", LocaleCode.Us },
	};
	/// <summary>
	/// Null until the static constructor sets it to US; read by all three GetCurrent methods.
	/// </summary>
	private static string? _currentLocaleCode;
	/// <summary>
	/// Keyed by LocaleCode values; the US entry has to stay present, because every fallback path
	/// indexes it directly and would throw without it.
	/// </summary>
	private static readonly Dictionary<string, Locale> _locales = new();

	/// <summary>
	/// Builds all three locales when the class is first used; SetCurrentLocaleCode is called last,
	/// after the US entry exists, so its validity check passes.
	/// </summary>
	static Locales() {
		//CA
		_locales[LocaleCode.Ca] = new Locale(LocaleCode.Ca) {
			AcceptedDateFormats = new List<string>() { "m/d", "m/d/y", "m/d/yyyy", "yyyy/m/d" },
			CurrencySymbol = "$",
			CurrencyAbbreviation = "CAD",
			DecimalSeparator = ".",
			LongDateFormat = "MMMM d, yyyy",
			ShortDateFormat = "yyyy/M/d",
			ThousandsSeparator = ",",
			WeightLongDescription = "Kilogram",
			WeightShortDescription = "kg",
			WeightModifier = 2.20462,
			VolumeLongDescription = "Liter",
			VolumeShortDescription = "l",
			VolumeModifier = 0.264172,
			DistanceLongDescription = "Kilometer",
			DistanceShortDescription = "km",
			DistanceModifier = 0.621371,
			PhoneCountryPrefix = "1",
			AddressLabels = new List<AddressLabel>() {
				new("streetNumber", "Number"),
				new("route", "Street"),
				new("adminLevel2", "City"),
				new("adminLevel1", "Province"),
				new("postalCode", "Postal Code"),
			},
		};

		//GB
		_locales[LocaleCode.Gb] = new Locale(LocaleCode.Gb) {
			AcceptedDateFormats = new List<string>() { "yyyy/m/d", "d/m/yyyy", "d/m" },
			CurrencySymbol = "£",
			CurrencyAbbreviation = "GBP",
			DecimalSeparator = ".",
			LongDateFormat = "MMMM d, yyyy",
			ShortDateFormat = "yyyy/M/d",
			ThousandsSeparator = ",",
			WeightLongDescription = "Kilogram",
			WeightShortDescription = "kg",
			WeightModifier = 2.20462,
			VolumeLongDescription = "Liter",
			VolumeShortDescription = "l",
			VolumeModifier = 0.264172,
			DistanceLongDescription = "Kilometer",
			DistanceShortDescription = "km",
			DistanceModifier = 0.621371,
			PhoneCountryPrefix = "44",
			AddressLabels = new List<AddressLabel>() {
				new("streetNumber", "Number"),
				new("route", "Street"),
				new("locality", "Locality"),
				new("postalTown", "Town"),
				new("adminLevel2", "County"),
				new("postalCode", "Postal Code"),
				new("adminLevel1", "Country"),
			},
		};

		//US
		_locales[LocaleCode.Us] = new Locale(LocaleCode.Us) {
			AcceptedDateFormats = new List<string>() { "m/d", "m/d/y", "m/d/yyyy", "yyyy/m/d" },
			CurrencySymbol = "$",
			CurrencyAbbreviation = "USD",
			DecimalSeparator = ".",
			LongDateFormat = "MMMM d, yyyy",
			ShortDateFormat = "M/d/yyyy",
			ThousandsSeparator = ",",
			WeightLongDescription = "Pound",
			WeightShortDescription = "lb",
			WeightModifier = 1,
			VolumeLongDescription = "Gallon",
			VolumeShortDescription = "gal",
			VolumeModifier = 1,
			DistanceLongDescription = "Mile",
			DistanceShortDescription = "mi",
			DistanceModifier = 1,
			PhoneCountryPrefix = "1",
			AddressLabels = new List<AddressLabel>() {
				new("streetNumber", "Number"),
				new("route", "Street"),
				new("locality", "City"),
				new("adminLevel2", "County"),
				new("adminLevel1", "State"),
				new("postalCode", "ZIP Code"),
			},
		};

		//set current locale code
		SetCurrentLocaleCode(LocaleCode.Us);
	}

	/// <summary>
	/// A null or unlisted code, such as "FR", logs a warning and returns the US list; the stored
	/// list itself is returned, so editing it changes the shared table.
	/// </summary>
	public static List<AddressLabel> GetAddressLabels(string? localeCode) {
		//Set a default locale in case getLocale fails
		if(localeCode == null || !_locales.ContainsKey(localeCode)) {
			Utils.Log(Utils.LogLevel.Warning, "Invalid locale passed to locales.getAddressLabels, returning US addressLabels");
			return _locales[LocaleCode.Us].AddressLabels;
		}
		return _locales[localeCode].AddressLabels;
	}

	public static List<AddressLabel> GetCurrentAddressLabels() => GetAddressLabels(_currentLocaleCode);

	public static Locale GetCurrentLocale() => GetLocale(_currentLocaleCode);

	public static string? GetCurrentLocaleCode() => _currentLocaleCode;

	/// <summary>
	/// Returns the shared Locale instance, so changing its fields changes them for every later
	/// caller.
	/// </summary>
	public static Locale GetLocale(string? localeCode) {
		//Set a default locale in case getLocale fails
		if(localeCode == null || !_locales.ContainsKey(localeCode)) {
			Utils.Log(Utils.LogLevel.Warning, "Invalid locale passed to Locales.GetLocale, returning US locale");
			return _locales[LocaleCode.Us];
		}
		return _locales[localeCode];
	}

	/// <summary>
	/// Exposes the internal dictionary itself, so adding or removing entries changes which codes
	/// the lookups accept.
	/// </summary>
	public static Dictionary<string, Locale> GetLocales() => _locales;

	public static string GetLocaleCodeFromCountryId(string? countryId) =>
		(countryId == null || !LocaleId.ContainsKey(countryId))
		? LocaleCode.Us
		: LocaleId[countryId];

	/// <summary>
	/// Unlike the lookups, an invalid code is still stored after the warning; GetCurrentLocale then
	/// returns US and warns again on each call.
	/// </summary>
	public static void SetCurrentLocaleCode(string? localeCode) {
		if(localeCode == null || !_locales.ContainsKey(localeCode))
			Utils.Log(Utils.LogLevel.Warning, "Invalid locale passed to Locales.SetCurrentLocaleCode");
		_currentLocaleCode = localeCode;
	}

	/// <summary>
	/// Pairs an address field key, such as route, with the label shown for it in that locale.
	/// </summary>
	public class AddressLabel(string fieldName, string label) {
		public string FieldName = fieldName;
		public string Label = label;
	}

	/// <summary>
	/// Fields default to empty strings, empty lists and zero modifiers, so a Locale built outside
	/// the static constructor has no usable units until they are set.
	/// </summary>
	public class Locale(string? code) {
		public string? Code = code;
		public List<string> AcceptedDateFormats = new();
		public List<AddressLabel> AddressLabels = new();
		public string CurrencySymbol = "";
		public string CurrencyAbbreviation = "";
		public string DecimalSeparator = "";
		public string LongDateFormat = "";
		public string ShortDateFormat = "";
		public string ThousandsSeparator = "";
		public string WeightLongDescription = "";
		public string WeightShortDescription = "";
		public double WeightModifier = 0; //weight modifier from us pound
		public string PhoneCountryPrefix = "";
		public string VolumeLongDescription = "";
		public string VolumeShortDescription = "";
		public double VolumeModifier = 0; //volume modifier from us gallon
		public string DistanceLongDescription = "";
		public string DistanceShortDescription = "";
		public double DistanceModifier = 0; //distance modifier from us mile
	}

	/// <summary>
	/// Codes used as keys of the locale table and as values of LocaleId.
	/// </summary>
	public static class LocaleCode {
		public const string Ca = "CA";
		public const string Gb = "GB";
		public const string Us = "US";
	}
}

/*
 * Keeps decimal amounts as long integers scaled by 10000, which gives four fixed decimal places.
 * Scale multiplies a double by the scale and rounds half to even, and Unscale divides back. Format
 * prints the unscaled double with a set number of decimals by cutting or zero-padding its
 * invariant-culture text. IntFrac holds a value split into sign, integer and fraction.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MauiRouteApp.Datatier;

public static class Fixed {
	private const int ScaleLength = 4;
	private const long scale = 10000;
	public const long Null = 1073741824;
	public const long Zero = 0;

	public static long Add(params long[] args) {
		if(args.Length == 0)
			return 0;
		var val = 0L;
		foreach(var arg in args)
			val += arg;
		return val;
	}

	#region Internal
	private static int GetSign(double f) => (f == 0) ? 0 : (f < 0) ? -1 : 1;

	/// <summary>
	/// Rounds to the nearest whole number and sends exact halves to the even neighbour: 2.5 gives
	/// 2, 3.5 gives 4 and -2.5 gives -2, because the magnitude is rounded and the sign is put back
	/// afterwards.
	/// </summary>
	private static long RoundEven(double f) {
		var sign = GetSign(f);
		var v = Math.Abs(f);
		var floor = Math.Floor(v);
		return (v - floor == 0.5)
			? (long)(((floor % 2 == 1) ? Math.Ceiling(v) : floor) * sign)
			: (long)(Math.Floor(v + 0.5) * sign);
	}

	// Scaling a double to a fixed, and un-scaling a fixed to back to a double

	public static long Scale(double d) => RoundEven(d * scale);
	public static double Unscale(long f) => (f / (double)scale);

	// Formatting a fixed

	public static string Format(double d, int decimalCount) {
		// Extra digits are cut, not rounded: 3.14159 with two decimals gives 3.14, 2.5 with three
		// gives 2.500 and 7 with two gives 7.00.
		var parts = d.ToString(CultureInfo.InvariantCulture).Split('.');
		var numParts = parts.Length;
		if(numParts == 0)
			return "";
		if(decimalCount == 0)
			return parts[0];
		else if(numParts == 1)
			return parts[0] + '.' + new string('0', decimalCount);
		else if(numParts == 2) {
			var zeroLength = decimalCount - parts[1].Length;
			zeroLength = (zeroLength < 0) ? 0 : zeroLength;
			return parts[0] + '.' + (
				(parts[1].Length > decimalCount)
					? parts[1].Substring(0, decimalCount)
					: parts[1] + new string('0', zeroLength)
			);
		}
		return "";
	}

	public static string Format(long f, int decimalCount) => Format(Unscale(f), decimalCount);
	#endregion

	/// <summary>
	/// Sign, integer and fraction parts of a fixed value, with the fraction padded to the
	/// four-digit scale and printed after a '.'.
	/// </summary>
	public class IntFrac {
		public bool Neg = false;
		public double? Int = 0;
		public double? Frac = 0;

		public override bool Equals(object? other) {
			var otherIntFrac = other as IntFrac;
			if(otherIntFrac == null)
				return false;
			return (
				Neg == otherIntFrac.Neg &&
				Int == otherIntFrac.Int &&
				Frac == otherIntFrac.Frac
			);
		}

		public override int GetHashCode() => base.GetHashCode();

		/// <summary>
		/// Frac is left-padded to four digits, so Neg true, Int 3 and Frac 50 print as -3.0050.
		/// </summary>
		public override string ToString() =>
			((Neg) ? "-" : "") +
			(Int?.ToString() ?? null) +
			(Frac?.ToString().PadLeft(ScaleLength, '0').Insert(0, ".") ?? null);
	}
}

/*
 * Tests with no app running: JwtDecoder building the driver from sign-in tokens, and the
 * formatting helpers behind the summary and time zones. Token writes an unsigned JWT with only the
 * given claims, so each test controls exactly what the decoder sees.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using MauiRouteApp.Authentication;
using Xunit;

namespace MauiRouteApp.Tests;

public class SignInRulesTests
{
    private static string Token(params (string Type, string Value)[] claims)
    {
        var token = new JwtSecurityToken(claims: claims.Select(c => new Claim(c.Type, c.Value)));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    [Fact]
    public void DriverComesFromTheIdentityTokenClaims()
    {
        var identity = Token(("nickname", "john doe"), ("given_name", "John"), ("family_name", "Doe"),
            ("ez.delivery/unified_user_id", "1001"));

        // The access token carries only a subject; the driver fields come from the identity token.
        var driver = JwtDecoder.DriverFromLoginResult(Token(("sub", "x")), identity);

        Assert.Equal("1001", driver._id);
        Assert.Equal("John", driver.firstName);
        Assert.Equal("Doe", driver.lastName);
        Assert.Equal("John Doe", driver.nickName);
    }

    [Fact]
    public void MissingIdClaimGivesAnEmptyIdAndUnreadableTokensThrow()
    {
        var driver = JwtDecoder.DriverFromLoginResult(Token(("sub", "x")), Token(("nickname", "jd")));
        Assert.Equal("", driver._id);

        // A token that does not parse, in either position, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => JwtDecoder.DriverFromLoginResult("not a token", Token(("sub", "x"))));
        Assert.Throws<ArgumentException>(() => JwtDecoder.DriverFromLoginResult(Token(("sub", "x")), "not a token"));
    }
}

public class SummaryFormatRulesTests
{
    [Fact]
    public void SummaryValuesAreFormattedForTheDriver()
    {
        // 185 minutes is 3 hours and 5 minutes, each padded to two digits.
        Assert.Equal("03 hours, 05 minutes", Formatters.FormatMinutes(185, "{0} hours, {1} minutes"));
        // 3427500 shown with 2 decimals is 342.75, so the stored value carries four decimal
        // places.
        Assert.Equal("342.75", Datatier.Fixed.Format(3427500L, 2));
        Assert.Equal("6/12/2025", Formatters.FormatDate("2025-06-12", "en-US"));
        // An unparsable date gives an empty result instead of throwing.
        Assert.Equal("", Formatters.FormatDate("not a date", "en-US"));
    }

    [Fact]
    public void LocalTimeChangesAtTheZonesOwnDaylightSavingInstants()
    {
        var eastern = Datatier.Timezones.GetTimezone("ET");
        long Utc(int month, int day, int hour, int minute) => Utils.DateTimeToTimestamp(new DateTime(2025, month, day, hour, minute, 0));
        string Local(long utc) => Utils.TimestampToDateTime(eastern.GetLocalizedTime(utc)).ToString("MM-dd HH:mm");

        // On the spring-forward day, 05:00 UTC is midnight at UTC−5 and 07:30 UTC is 03:30 at
        // UTC−4.
        Assert.Equal("03-09 00:00", Local(Utc(3, 9, 5, 0)));
        Assert.Equal("03-09 03:30", Local(Utc(3, 9, 7, 30)));
        // On the fall-back day, 05:30 UTC at UTC−4 and 06:30 UTC at UTC−5 both show 01:30.
        Assert.Equal("11-02 01:30", Local(Utc(11, 2, 5, 30)));
        Assert.Equal("11-02 01:30", Local(Utc(11, 2, 6, 30)));
        // GetUtcTime goes the other way: local summer noon at UTC−4 is 16:00 UTC.
        Assert.Equal(Utc(7, 1, 16, 0), eastern.GetUtcTime(Utc(7, 1, 12, 0)));
    }

    [Fact]
    public void PhoneNumbersAreGroupedByTheirLength()
    {
        Assert.Equal("(614) 555-0142", Formatters.FormatPhone("6145550142"));
        Assert.Equal("+1 (614) 555-0142", Formatters.FormatPhone("16145550142"));
        Assert.Equal("555-0142", Formatters.FormatPhone("555-0142"));
    }
}

/*
 * Parses JWTs with JwtSecurityTokenHandler.ReadJwtToken, which reads a token without checking its
 * signature. Decode prints a token's header entries and claims to the console.
 * DriverFromLoginResult checks that both tokens are readable and then builds a Driver from claims
 * in the identity token.
 */
using System;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Authentication;

public class JwtDecoder
{
    public static void Decode(string token)
    {
        var handler = new JwtSecurityTokenHandler();

        // CanReadToken checks only that the string is in JWT form; if it is not, ArgumentException
        // is thrown before anything is printed.
        if (!handler.CanReadToken(token))
        {
            throw new ArgumentException("Invalid JWT format");
        }

        var jwtToken = handler.ReadJwtToken(token);
        Console.WriteLine("Header:");
        foreach (var header in jwtToken.Header)
        {
            Console.WriteLine($"{header.Key}: {header.Value}");
        }

        Console.WriteLine("\nPayload:");
        foreach (var claim in jwtToken.Claims)
        {
            Console.WriteLine($"{claim.Type}: {claim.Value}");
        }
    }

    public static Driver DriverFromLoginResult(string accessToken, string identityToken)
    {
        var handler = new JwtSecurityTokenHandler();

        if (!handler.CanReadToken(accessToken))
        {
            throw new ArgumentException("Invalid JWT format for AccessToken");
        }

        // Both tokens are checked before either is parsed, so a bad identity token fails the call
        // even when the access token is fine.
        if (!handler.CanReadToken(identityToken))
        {
            throw new ArgumentException("Invalid JWT format for IdentityToken");
        }

        var idToken = handler.ReadJwtToken(identityToken);
        var accToken = handler.ReadJwtToken(accessToken);

        // FirstOrDefault takes the first claim of each type; a missing claim yields null, which
        // becomes an empty string below.
        var nicknameClaim = idToken.Claims.FirstOrDefault(claim => claim.Type == "nickname");
        var unifiedUserIdClaim = idToken.Claims.FirstOrDefault(claim => claim.Type == "ez.delivery/unified_user_id");
        var givenNameClaim = idToken.Claims.FirstOrDefault(claim => claim.Type == "given_name");
        var familyNameClaim = idToken.Claims.FirstOrDefault(claim => claim.Type == "family_name");

        // ToTitleCase follows the current culture: "john doe" becomes "John Doe", while an
        // all-caps word such as "JD" stays unchanged.
        var nickname = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(nicknameClaim?.Value ?? "");
        var unifiedUserId = unifiedUserIdClaim?.Value ?? "";
        var givenName = givenNameClaim?.Value ?? "";
        var familyName = familyNameClaim?.Value ?? "";

        return new Driver
        {
            _id = unifiedUserId,
            firstName = givenName,
            lastName = familyName,
            nickName = nickname
        };
    }
}

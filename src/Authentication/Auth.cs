/*
 * Wraps one Auth0 OIDC client as an app-wide singleton that logs in, keeps the access token fresh
 * and logs out. LoginAsync and RefreshTokenAsync both write the same four secure-storage keys:
 * accessToken, identityToken, refreshToken and expiresAt. GetValidAccessTokenAsync reads expiresAt
 * to decide whether to refresh before it returns the stored access token. LogoutAsync removes all
 * four keys, so the other calls only have data to work with after a successful login.
 */
using System;
using System.Threading.Tasks;
using Auth0.OidcClient;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;

namespace MauiRouteApp.Authentication;

public sealed class Auth
{
    /// <summary>
    /// Of the three option sets, only this one leaves offline_access out of its scope; the
    /// constructor uses the Dev set.
    /// </summary>
    private Auth0ClientOptions Auth0ClientOptionsLocal = new()
    {
        Domain = "<AUTH0_DOMAIN_LOCAL>",
        ClientId = "<AUTH0_CLIENT_ID_LOCAL>",
        RedirectUri = "cylatro://callback",
        PostLogoutRedirectUri = "cylatro://callback",
        Scope = "openid profile email"
    };

    private Auth0ClientOptions Auth0ClientOptionsDev = new()
    {
        Domain = "<AUTH0_DOMAIN_DEV>",
        ClientId = "<AUTH0_CLIENT_ID_DEV>",
        RedirectUri = "cylatro://callback",
        PostLogoutRedirectUri = "cylatro://callback",
        Scope = "openid profile email offline_access"
    };

    private Auth0ClientOptions Auth0ClientOptionsProd = new()
    {
        Domain = "<AUTH0_DOMAIN_PROD>",
        ClientId = "<AUTH0_CLIENT_ID_PROD>",
        RedirectUri = "cylatro://callback",
        PostLogoutRedirectUri = "cylatro://callback",
        Scope = "openid profile email offline_access"
    };

    private readonly Auth0Client _auth0Client;
    private readonly string Audience = "https://api.fleet.example";

    /// <summary>
    /// Created once when the type initializes, and the constructor is private, so every caller of
    /// Client shares this instance and its one Auth0Client.
    /// </summary>
    private static readonly Auth _client = new();
    public static Auth Client { get { return _client; } }

    private Auth()
    {
        // Field initializers run before this body, so the Dev options are already filled in here.
        _auth0Client = new Auth0Client(Auth0ClientOptionsDev);
    }

    public async Task<LoginResult> LoginAsync()
    {
        // The anonymous object is sent as extra authorize parameters, which asks for an access
        // token for Audience.
        var result = await _auth0Client.LoginAsync(new { audience = Audience });

        // Tokens are stored only on success; an error result is returned as is for the caller to
        // inspect.
        if (!result.IsError)
        {
            await App.CrossStorage.Secure.InsertObject<string>("accessToken", result.AccessToken);
            await App.CrossStorage.Secure.InsertObject<string>("identityToken", result.IdentityToken);
            await App.CrossStorage.Secure.InsertObject<string>("refreshToken", result.RefreshToken);
            // The round-trip "o" format keeps the offset, so DateTimeOffset.TryParse in
            // GetValidAccessTokenAsync reads back the same instant.
            await App.CrossStorage.Secure.InsertObject<string>("expiresAt", result.AccessTokenExpiration.ToString("o"));

            // Logs only whether each token is present, never its value.
            Console.WriteLine("################# Auth.LoginAsync() #################");
            Console.WriteLine($"AccessToken received: {!string.IsNullOrEmpty(result.AccessToken)}");
            Console.WriteLine($"IdentityToken received: {!string.IsNullOrEmpty(result.IdentityToken)}");
            Console.WriteLine($"RefreshToken received: {!string.IsNullOrEmpty(result.RefreshToken)}");
            Console.WriteLine("################# Auth.LoginAsync() #################");
        }

        return result;
    }

    public async Task<string> GetValidAccessTokenAsync()
    {
        var expiresAtString = await App.CrossStorage.Secure.GetObject<string>("expiresAt", () => "");
        // When no expiry is stored or it does not parse, no refresh is attempted and whatever
        // access token is stored is returned.
        bool hasParsedDateTimeOffset = DateTimeOffset.TryParse(expiresAtString, out DateTimeOffset expiresAt);

        // Refreshes one minute early. With expiresAt at 12:00:00, a call at 11:59:30 is past
        // 11:59:00 and refreshes; exceptions from RefreshTokenAsync reach the caller.
        if (hasParsedDateTimeOffset && DateTimeOffset.UtcNow >= expiresAt.AddMinutes(-1))
        {
            await RefreshTokenAsync();
        }

        return await App.CrossStorage.Secure.GetObject<string>("accessToken", () => "");
    }

    public async Task RefreshTokenAsync()
    {
        // Throws instead of returning a result, so callers of GetValidAccessTokenAsync must expect
        // InvalidOperationException when no refresh token is stored or the refresh reports an
        // error.
        var refreshToken = await App.CrossStorage.Secure.GetObject<string>("refreshToken", () => "");
        if (string.IsNullOrEmpty(refreshToken))
            throw new InvalidOperationException("No refresh token available");

        RefreshTokenResult result = await _auth0Client.RefreshTokenAsync(refreshToken);

        if (result.IsError)
            throw new InvalidOperationException("Refresh failed: " + result.Error);

        // Overwrites all four keys, refreshToken included, with the values from the refresh
        // response.
        await App.CrossStorage.Secure.InsertObject<string>("accessToken", result.AccessToken);
        await App.CrossStorage.Secure.InsertObject<string>("identityToken", result.IdentityToken);
        await App.CrossStorage.Secure.InsertObject<string>("refreshToken", result.RefreshToken);
        await App.CrossStorage.Secure.InsertObject<string>("expiresAt", result.AccessTokenExpiration.ToString("o"));
    }

    public async Task<BrowserResultType> LogoutAsync()
    {
        // Storage is cleared only after the browser logout call returns; if that call throws, the
        // stored tokens stay.
        var logoutResult = await _auth0Client.LogoutAsync();

        await App.CrossStorage.Secure.InvalidateObject<string>("accessToken");
        await App.CrossStorage.Secure.InvalidateObject<string>("identityToken");
        await App.CrossStorage.Secure.InvalidateObject<string>("refreshToken");
        await App.CrossStorage.Secure.InvalidateObject<string>("expiresAt");

        return logoutResult;
    }
}

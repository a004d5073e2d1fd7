// Stand-in for the Auth0.OidcClient package (no registry here serves it): only the members the app
// calls. Not a sign-in service: it signs in the identity named in SignInStandIn (set by the start
// command) with unsigned JWTs ("alg":"none"), and answers with an error result when none is named
// or it is told to refuse. Results are the Duende.IdentityModel.OidcClient types.
using System.IdentityModel.Tokens.Jwt;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;

namespace Auth0.OidcClient
{
    /// <summary>The identity the stand-in signs in, and how it answers.</summary>
    public static class SignInStandIn
    {
        /// <summary>Goes into the claim ez.delivery/unified_user_id; null or empty: none named.</summary>
        public static string UserId;
        public static string Nickname;
        public static string GivenName;
        public static string FamilyName;
        /// <summary>When true, sign-in and refresh answer with an error.</summary>
        public static bool Refuse;
        public static TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    }

    public class Auth0ClientOptions
    {
        public string Domain { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string Scope { get; set; }
    }

    public class Auth0Client
    {
        const string UserIdClaim = "ez.delivery/unified_user_id";
        static readonly string[] IdentityClaims = { "nickname", "given_name", "family_name", UserIdClaim };

        readonly Auth0ClientOptions _options;

        public Auth0Client(Auth0ClientOptions options) => _options = options ?? throw new ArgumentNullException(nameof(options));

        /// <summary>
        /// The Auth0 client opens a browser for the user to sign in; this stub opens nothing and
        /// answers at once from SignInStandIn.
        /// </summary>
        public Task<LoginResult> LoginAsync(object extraParameters = null)
        {
            if (SignInStandIn.Refuse)
                return Task.FromResult(new LoginResult("access_denied: sign-in refused"));
            if (string.IsNullOrEmpty(SignInStandIn.UserId))
                return Task.FromResult(new LoginResult("access_denied: no identity named"));

            var identity = new Dictionary<string, object>
            {
                ["nickname"] = SignInStandIn.Nickname,
                ["given_name"] = SignInStandIn.GivenName,
                ["family_name"] = SignInStandIn.FamilyName,
                [UserIdClaim] = SignInStandIn.UserId,
            };
            // Only an audience property is read from extraParameters, whereas the Auth0 client
            // sends all of them with the sign-in request.
            var audience = extraParameters?.GetType().GetProperty("audience")?.GetValue(extraParameters) as string;
            var t = Issue(identity, audience);

            var result = new LoginResult();
            Set(result, nameof(LoginResult.IdentityToken), t.Identity);
            Set(result, nameof(LoginResult.AccessToken), t.Access);
            Set(result, nameof(LoginResult.RefreshToken), t.Refresh);
            Set(result, nameof(LoginResult.AccessTokenExpiration), t.Expires);
            return Task.FromResult(result);
        }

        /// <summary>
        /// The Auth0 client posts the refresh token to the token endpoint; this stub only decodes
        /// it and issues new tokens from its claims.
        /// </summary>
        public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken)
        {
            if (SignInStandIn.Refuse)
                return Task.FromResult(new RefreshTokenResult { Error = "access_denied: refresh refused" });

            JwtSecurityToken token = null;
            var handler = new JwtSecurityTokenHandler();
            if (!string.IsNullOrEmpty(refreshToken) && handler.CanReadToken(refreshToken))
            {
                try { token = handler.ReadJwtToken(refreshToken); } catch (ArgumentException) { }
            }
            if (token == null || token.Payload.GetValueOrDefault("typ") as string != "refresh"
                || string.IsNullOrEmpty(token.Payload.GetValueOrDefault(UserIdClaim) as string))
                return Task.FromResult(new RefreshTokenResult { Error = "invalid_grant: unknown refresh token" });

            var identity = IdentityClaims.ToDictionary(c => c, c => token.Payload.GetValueOrDefault(c));
            var t = Issue(identity, token.Payload.GetValueOrDefault("api_audience") as string);

            var result = new RefreshTokenResult();
            Set(result, nameof(RefreshTokenResult.IdentityToken), t.Identity);
            Set(result, nameof(RefreshTokenResult.AccessToken), t.Access);
            Set(result, nameof(RefreshTokenResult.RefreshToken), t.Refresh);
            Set(result, nameof(RefreshTokenResult.ExpiresIn), (int)SignInStandIn.AccessTokenLifetime.TotalSeconds);
            Set(result, nameof(RefreshTokenResult.AccessTokenExpiration), t.Expires);
            return Task.FromResult(result);
        }

        /// <summary>
        /// The Auth0 client opens the browser to end the session; this stub opens nothing and
        /// answers Success at once.
        /// </summary>
        public Task<BrowserResultType> LogoutAsync() => Task.FromResult(BrowserResultType.Success);

        (string Identity, string Access, string Refresh, DateTimeOffset Expires) Issue(
            IDictionary<string, object> identity, string audience)
        {
            var now = DateTimeOffset.UtcNow;
            var expires = DateTimeOffset.FromUnixTimeSeconds((now + SignInStandIn.AccessTokenLifetime).ToUnixTimeSeconds());
            var sub = identity[UserIdClaim];

            var id = Payload(identity);
            id["iss"] = $"https://{_options.Domain}/";
            id["sub"] = sub;
            id["aud"] = _options.ClientId;
            id["iat"] = now.ToUnixTimeSeconds();
            id["exp"] = expires.ToUnixTimeSeconds();

            var access = Payload(new Dictionary<string, object> { [UserIdClaim] = sub });
            access["iss"] = $"https://{_options.Domain}/";
            access["sub"] = sub;
            if (!string.IsNullOrEmpty(audience))
                access["aud"] = audience;
            access["iat"] = now.ToUnixTimeSeconds();
            access["exp"] = expires.ToUnixTimeSeconds();

            // No expiry, so it still works after a restart; carries what a refresh needs.
            var refresh = Payload(identity);
            refresh["typ"] = "refresh";
            refresh["sub"] = sub;
            refresh["iat"] = now.ToUnixTimeSeconds();
            if (!string.IsNullOrEmpty(audience))
                refresh["api_audience"] = audience;

            return (Write(id), Write(access), Write(refresh), expires);
        }

        static JwtPayload Payload(IDictionary<string, object> claims)
        {
            var payload = new JwtPayload();
            foreach (var (key, value) in claims)
                if (value != null)
                    payload[key] = value;
            return payload;
        }

        /// <summary>Unsigned JWT: header {"alg":"none","typ":"JWT"}, empty signature.</summary>
        static string Write(JwtPayload payload) =>
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(new JwtHeader { ["alg"] = "none", ["typ"] = "JWT" }, payload));

        /// <summary>The result types' setters are internal to their package.</summary>
        static void Set(object target, string property, object value) =>
            target.GetType().GetProperty(property)!.SetValue(target, value);
    }
}

// Stand-in for Google's and Microsoft's sign-in as clsHelper.3 (Google) and clsHelper.4 (Microsoft)
// call them: the authorize page redirects at once to the loopback address the program gives, with a
// code; the token endpoint trades the code (Microsoft: with its PKCE verifier) or a refresh token
// for tokens; user info answers for one local test user. Paths are the real ones, so each
// endpoint keeps its own path on this one host.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

public static class SignIn
{
    private const string Email = "local.tester@example.com";
    private const string GivenName = "Local", FamilyName = "Tester";
    private const string GoogleUserId = "100000000000000000001";
    private const string MicrosoftUserId = "00000000-0000-0000-0000-000000000001";
    private static readonly byte[] IdTokenKey = Encoding.UTF8.GetBytes("sign-in-stand-in");

    // Codes handed out by authorize and not yet traded: provider, redirect address, PKCE challenge.
    private static readonly ConcurrentDictionary<string, (string Provider, string Redirect, string Challenge)> Codes = new();

    public static void Map(WebApplication app)
    {
        // Google: accounts.google.com, oauth2.googleapis.com, www.googleapis.com.
        app.MapGet("/o/oauth2/v2/auth", (HttpRequest r) => Authorize(r, "google"));
        app.MapPost("/token", (HttpRequest r) => Token(r, "google"));
        app.MapGet("/oauth2/v2/userinfo", (HttpRequest r) => HasToken(r, "google")
            ? Results.Json(new
            {
                id = GoogleUserId, email = Email, verified_email = true, name = GivenName + " " + FamilyName,
                given_name = GivenName, family_name = FamilyName,
            })
            : Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401));

        // Microsoft: login.microsoftonline.com and graph.microsoft.com.
        app.MapGet("/common/oauth2/v2.0/authorize", (HttpRequest r) => Authorize(r, "microsoft"));
        app.MapPost("/common/oauth2/v2.0/token", (HttpRequest r) => Token(r, "microsoft"));
        app.MapGet("/v1.0/me", (HttpRequest r) => HasToken(r, "microsoft")
            ? Results.Json(new
            {
                id = MicrosoftUserId, displayName = GivenName + " " + FamilyName, givenName = GivenName,
                surname = FamilyName, mail = Email, userPrincipalName = Email,
            })
            : Results.Json(new { error = new { code = "InvalidAuthenticationToken" } }, statusCode: 401));
        // The test user has no photo; the program then draws its letter placeholder.
        app.MapGet("/v1.0/me/photo/$value", () =>
            Results.Json(new { error = new { code = "ImageNotFound", message = "The photo wasn't found." } }, statusCode: 404));
    }

    private static IResult Authorize(HttpRequest r, string provider)
    {
        string redirect = r.Query["redirect_uri"].ToString();
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
            return Results.BadRequest("redirect_uri must be a loopback http address.");
        string code = provider + "-code-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Codes[code] = (provider, redirect, r.Query["code_challenge"].ToString());
        string state = r.Query["state"].ToString();
        return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code
                                + (state.Length > 0 ? "&state=" + Uri.EscapeDataString(state) : ""));
    }

    private static async Task<IResult> Token(HttpRequest r, string provider)
    {
        var form = await r.ReadFormAsync();
        bool ok;
        bool withRefresh;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                ok = Codes.TryRemove(form["code"].ToString(), out var issued) && issued.Provider == provider
                     && issued.Redirect == form["redirect_uri"].ToString()
                     && (issued.Challenge.Length == 0 || issued.Challenge == State.B64(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))));
                withRefresh = true;
                break;
            case "refresh_token":
                // Any refresh token this stand-in made for the provider; it has one user.
                ok = form["refresh_token"].ToString().StartsWith(provider + "-rt-", StringComparison.Ordinal);
                // Google keeps the refresh token; Microsoft sends a new one.
                withRefresh = provider == "microsoft";
                break;
            default:
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
        }
        if (!ok)
            return Results.Json(new { error = "invalid_grant", error_description = "The code or refresh token is not valid." }, statusCode: 400);

        var now = DateTimeOffset.UtcNow;
        string idToken = State.MakeJwt(new JsonObject
        {
            ["iss"] = "fendano-sign-in-stand-in", ["aud"] = form["client_id"].ToString(),
            ["sub"] = provider == "google" ? GoogleUserId : MicrosoftUserId, ["email"] = Email,
            ["name"] = GivenName + " " + FamilyName, ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.AddHours(1).ToUnixTimeSeconds(),
        }, IdTokenKey);
        var reply = new JsonObject
        {
            ["access_token"] = provider + "-at-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            ["token_type"] = "Bearer",
            ["expires_in"] = 3599,
            ["scope"] = form["scope"].ToString(),
            ["id_token"] = idToken,
        };
        if (withRefresh) reply["refresh_token"] = provider + "-rt-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return Results.Text(reply.ToJsonString(), "application/json");
    }

    private static bool HasToken(HttpRequest r, string provider) =>
        r.Headers.Authorization.ToString().StartsWith("Bearer " + provider + "-at-", StringComparison.Ordinal);
}

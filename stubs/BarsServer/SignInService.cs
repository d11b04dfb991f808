// A stand-in for the sign-in service (the identity provider the game's BarsIdentitySignIn talks to):
// an authorization-code flow with PKCE under {issuer}/protocol/openid-connect/. Anyone is signed in;
// a code is exchanged once, and only with the verifier whose S256 is the challenge it was issued for.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static Bars.Online.BarsIdentitySignIn;

namespace BarsServer;

/// <summary>Someone the sign-in service signed in.</summary>
public sealed class Identity
{
    public readonly string Subject = Ids.New("user");
    public string Email;
    public long ExpiresAt;
}

public sealed class SignInService
{
    public const int TokenSeconds = 3600;
    readonly string issuer;
    readonly Dictionary<string, (string challenge, string redirectUri, string clientId, Identity who)> codes = new();
    readonly Dictionary<string, Identity> tokens = new();
    int signedIn;

    public SignInService(string issuer) { this.issuer = issuer; }

    /// <summary>The identity an access token names while it is good; null otherwise.</summary>
    public Identity Holder(string accessToken) =>
        accessToken != null && tokens.TryGetValue(accessToken, out var who) && who.ExpiresAt > Clock.Now ? who : null;

    public Reply Handle(Call call) => call.Route switch
    {
        "GET id/protocol/openid-connect/auth" => Authorize(call.Query),
        "POST id/protocol/openid-connect/token" => Token(Query("?" + call.Text)),
        _ => null,
    };

    /// <summary>
    /// Signs in whoever asks (login_hint, when given, is their address) and sends the browser back
    /// to redirect_uri with a fresh code and the request's state.
    /// </summary>
    Reply Authorize(Dictionary<string, string> q)
    {
        string Get(string key) => q.TryGetValue(key, out var v) ? v : "";
        if (Get("response_type") != "code" || Get("code_challenge_method") != "S256" || Get("code_challenge") == ""
            || !Uri.TryCreate(Get("redirect_uri"), UriKind.Absolute, out _))
            throw new Refusal(400, "invalid_request", "The sign-in needs response_type=code, a redirect_uri and an S256 code_challenge.");
        var email = Get("login_hint") != "" ? Get("login_hint") : "player" + ++signedIn + "@bars.test";
        var code = Base64Url(RandomNumberGenerator.GetBytes(24));
        codes[code] = (Get("code_challenge"), Get("redirect_uri"), Get("client_id"), new Identity { Email = email });
        var location = Get("redirect_uri") + (Get("redirect_uri").Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                       + "&state=" + Uri.EscapeDataString(Get("state"));
        return new Reply { Status = 302, Location = location };
    }

    static Reply Error(string error, string description) =>
        Reply.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, 400);

    /// <summary>A code is taken out on its first exchange, whatever comes of it.</summary>
    Reply Token(Dictionary<string, string> form)
    {
        string Get(string key) => form.TryGetValue(key, out var v) ? v : "";
        if (Get("grant_type") != "authorization_code") return Error("unsupported_grant_type", "Only authorization_code is accepted.");
        if (!codes.Remove(Get("code"), out var issued)) return Error("invalid_grant", "The code is unknown or already used.");
        if (issued.redirectUri != Get("redirect_uri") || issued.clientId != Get("client_id"))
            return Error("invalid_grant", "The code was issued to another client or redirect.");
        if (Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Get("code_verifier")))) != issued.challenge)
            return Error("invalid_grant", "The code verifier does not match the challenge.");
        var who = issued.who;
        who.ExpiresAt = Clock.Now + TokenSeconds * 1000L;
        var accessToken = Base64Url(RandomNumberGenerator.GetBytes(32));
        tokens[accessToken] = who;
        var claims = new JsonObject
        {
            ["iss"] = issuer, ["sub"] = who.Subject, ["aud"] = Get("client_id"), ["email"] = who.Email,
            ["exp"] = who.ExpiresAt / 1000,
        };
        return Reply.Json(new JsonObject
        {
            ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = TokenSeconds, ["scope"] = "openid profile email",
            ["id_token"] = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString())) + ".",
        });
    }
}

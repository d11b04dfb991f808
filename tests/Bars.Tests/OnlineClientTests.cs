/*
 * Tests the online client's server-free parts: server address checks, the bounded JSON reader,
 * transcript recording and replay, the decision-window clock, character names and the server list.
 * A second class runs the sign-in's state check and code exchange against an identity server
 * written inside the test.
 */
using Bars.Online;
using Xunit;

namespace Bars.Tests
{
    /// <summary>The online client's parts that run without a server: addresses, JSON, transcripts, the window clock, names and the server list.</summary>
    public class OnlineClientTests
    {
        [Fact]
        public void AServerAddressMustBeHttpsUnlessItIsLocalOrOnThePlayersOwnNetwork()
        {
            // Surrounding spaces and the trailing slash are dropped; with the second flag true,
            // plain http is still accepted for the loopback address.
            Assert.Equal("https://bars.example", BarsOnlineContract.NormalizeServerUrl("  https://bars.example/ ", false));
            Assert.Equal("http://127.0.0.1:8080", BarsOnlineContract.NormalizeServerUrl("http://127.0.0.1:8080", true));
            // The third flag admits plain http to a private-network address, but the same flag
            // with a public address is refused with SelfHostedRefusal.
            Assert.Equal("http://192.168.1.5:8080", BarsOnlineContract.NormalizeServerUrl("http://192.168.1.5:8080", false, true));
            // Plain http to a named public host fails with a message saying HTTPS is required.
            Assert.Contains("HTTPS is required", Assert.Throws<ArgumentException>(() => BarsOnlineContract.NormalizeServerUrl("http://bars.example", true)).Message);
            Assert.Equal(BarsOnlineContract.SelfHostedRefusal,
                Assert.Throws<ArgumentException>(() => BarsOnlineContract.NormalizeServerUrl("http://8.8.8.8", false, true)).Message);
            // An address carrying a query string is refused even over https.
            Assert.Throws<ArgumentException>(() => BarsOnlineContract.NormalizeServerUrl("https://bars.example/?who=me", false));
        }

        [Fact]
        public void TheBoundedJsonReaderKeepsToItsLimitsAndRefusesAmbiguity()
        {
            var value = BarsBoundedJson.Parse("{\"a\":[1,{\"b\":\"\\u00e9\"}],\"n\":-2.5e1}", new BarsJsonLimits());
            Assert.Equal("é", value.Array("a")[1].String("b"));
            Assert.Equal(-25.0, value.Get("n").AsDouble());
            BarsJsonException Refused(string text, BarsJsonLimits limits = null)
                => Assert.Throws<BarsJsonException>(() => BarsBoundedJson.Parse(text, limits ?? new BarsJsonLimits()));
            // A repeated key and a second top-level value are both refused as invalid_response.
            Assert.Equal("invalid_response", Refused("{\"a\":1,\"a\":2}").code);
            Assert.Equal("invalid_response", Refused("{} {}").code);
            // Three nested arrays are refused under maxDepth 3, while seven characters over a
            // limit of five get the separate response_too_large code.
            Assert.Equal("invalid_response", Refused("[[[1]]]", new BarsJsonLimits { maxDepth = 3 }).code);
            Assert.Equal("response_too_large", Refused("[1,2,3]", new BarsJsonLimits { maxCharacters = 5 }).code);
        }

        /// <summary>
        /// Answers every request with status 200 and a body echoing the URL it was sent, so a
        /// replayed answer shows which recorded call it came from.
        /// </summary>
        sealed class Answering : IBarsOnlineHttp
        {
            public Task<(int status, string response)> SendAsync(string method, string url, string accessToken, string jsonBody,
                int connectTimeoutMillis, int readTimeoutMillis, CancellationToken cancel)
                => Task.FromResult((200, "{\"url\":" + BarsBoundedJson.Quote(url) + "}"));
        }

        [Fact]
        public async Task ARecordedConversationReplaysByShapeAndRefusesAnotherCall()
        {
            var recording = new BarsRecordingHttp(new Answering());
            await recording.SendAsync("GET", "https://bars.example/matches/match_0001", "token", null, 1, 1, default);
            // The recorded POST body has the keys key and actionId; the transcript stores them
            // sorted and comma-joined.
            await recording.SendAsync("POST", "https://bars.example/matches/match_0001/answers", "token", "{\"key\":\"x\",\"actionId\":\"a\"}", 1, 1, default);
            var transcript = BarsOnlineTranscript.Write(recording.Exchanges);
            Assert.Equal("actionId,key", BarsOnlineTranscript.Read(transcript)[1].requestKeys);

            var replay = new BarsReplayHttp(BarsOnlineTranscript.Read(transcript));
            // Replay matches by shape, not by exact URL: another host, another match id and no
            // token still get the first recorded answer, which names match_0001.
            var first = await replay.SendAsync("GET", "https://other.example/matches/match_0002", null, null, 1, 1, default);
            Assert.Equal(200, first.status);
            Assert.Contains("match_0001", first.response);
            // A POST whose body lacks actionId does not fit the next recorded exchange, so it
            // throws and that exchange stays unconsumed.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                replay.SendAsync("POST", "https://bars.example/matches/match_0001/answers", null, "{\"key\":\"x\"}", 1, 1, default));
            Assert.Equal(1, replay.Remaining);
        }

        [Fact]
        public void TheDecisionWindowCountsDownToItsDeadline()
        {
            // The deadline of 10:00 at +02:00 is 08:00 UTC in epoch milliseconds.
            var raw = BarsBoundedJson.Parse("{\"decisionWindow\":{\"id\":\"w1\",\"roundNumber\":3,\"deadlineAt\":\"2026-01-01T10:00:00+02:00\",\"durationSeconds\":60}}", new BarsJsonLimits());
            var window = BarsDecisionWindow.Parse(raw);
            long deadline = DateTimeOffset.Parse("2026-01-01T08:00:00Z").ToUnixTimeMilliseconds();
            Assert.Equal(deadline, window.deadlineEpochMillis);
            // With 19.5 seconds left the clock shows 00:20, so a part second rounds up, and the
            // urgency is critical.
            var display = BarsDecisionWindow.Display(window, deadline - 19_500);
            Assert.Equal("00:20", display.clockText);
            Assert.Equal(BarsDecisionWindowUrgency.CRITICAL, display.urgency);
            // One millisecond past the deadline is expired, and an impossible date such as 30
            // February parses to null.
            Assert.Equal(BarsDecisionWindowUrgency.EXPIRED, BarsDecisionWindow.Display(window, deadline + 1).urgency);
            Assert.Null(BarsDecisionWindow.ParseDeadlineEpochMillis("2026-02-30T10:00:00Z"));
        }

        [Fact]
        public void ANameIsNormalizedAndTheUnnamedPlaceholderIsRefused()
        {
            // Full-width letters fold to plain ones, and runs of spaces collapse and are trimmed.
            Assert.Equal("John Doe", BarsCharacterNames.Normalized("  Ｊｏｈｎ   Doe "));
            // The placeholder with a doubled space is refused by the global check, apostrophes and
            // hyphens are accepted, one letter is too short, and 30 characters are cut to 24.
            Assert.False(BarsCharacterNames.IsValidGlobal("new  ARRIVAL"));
            Assert.True(BarsCharacterNames.IsValidGlobal("Ada O'Neil-Smith"));
            Assert.False(BarsCharacterNames.IsValid("A"));
            Assert.Equal(24, BarsCharacterNames.Normalized(new string('x', 30)).Length);
        }

        [Fact]
        public void TheServerListDropsBadEntriesAndHidesWhatThePlayerHid()
        {
            // Of the three entries only Yard survives: the entry with port 0 and the bare number
            // are dropped.
            var list = BarsServerList.Servers(BarsBoundedJson.Parse(
                "{\"servers\":[{\"name\":\"Yard\",\"address\":\"Games.Example \",\"port\":7777},{\"name\":\"Bad\",\"address\":\"x\",\"port\":0},3]}", new BarsJsonLimits()));
            var yard = Assert.Single(list);
            Assert.Equal(7777, yard.port);
            // The key lower-cases and trims the address and appends the port; the malformed
            // bad|key does not survive saving and loading.
            var hidden = BarsServerList.LoadHidden(BarsServerList.SaveHidden(new[] { yard.Key, "bad|key" }));
            Assert.Equal(new[] { "games.example:7777" }, hidden);
            Assert.Empty(BarsServerList.Visible(list, hidden));
        }
    }
}

namespace Bars.Tests
{
    /// <summary>The sign-in's redirect check and code exchange, against an identity server the test answers for.</summary>
    public class SignInTests
    {
        /// <summary>
        /// Answers a token request only when the base64url SHA-256 of code_verifier, without
        /// padding, equals the stored challenge and the code is the-code, as the PKCE S256 method
        /// requires; otherwise it returns 400 with invalid_grant.
        /// </summary>
        sealed class IdentityServer : IBarsIdentityHttp
        {
            public string challenge;
            public Task<(int status, string response)> PostForm(string url, string formBody, CancellationToken cancel)
            {
                // Form pairs are split on & and =, and their values are URL-decoded.
                var form = formBody.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(form["code_verifier"]));
                bool proved = Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_') == challenge && form["code"] == "the-code";
                return Task.FromResult(proved
                    ? (200, "{\"access_token\":\"" + new string('t', 40) + "\",\"expires_in\":300,\"scope\":\"openid\"}")
                    : (400, "{\"error\":\"invalid_grant\",\"error_description\":\"Code verifier does not match.\"}"));
            }
        }

        [Fact]
        public async Task TheRedirectMustCarryTheStateAndTheCodeIsExchangedWithItsVerifier()
        {
            using var signIn = Bars.Online.BarsIdentitySignIn.StartForScheme();
            // A redirect whose state differs from the sign-in's is refused; the matching state
            // yields the code.
            Assert.Throws<Bars.Online.BarsIdentityException>(() => signIn.Complete(signIn.RedirectUri + "?state=forged&code=the-code"));
            Assert.Equal("the-code", signIn.Complete(signIn.RedirectUri + "?state=" + Uri.EscapeDataString(signIn.State) + "&code=the-code"));
            // The challenge given to the server comes from the same sign-in whose verifier
            // Exchange sends.
            var tokens = await signIn.Exchange("the-code", new IdentityServer { challenge = signIn.CodeChallenge });
            Assert.Equal(300, tokens.expiresInSeconds);
            // The server's error_description reaches the exception message.
            var refused = await Assert.ThrowsAsync<Bars.Online.BarsIdentityException>(() => signIn.Exchange("other-code", new IdentityServer { challenge = signIn.CodeChallenge }));
            Assert.Contains("Code verifier does not match.", refused.Message);
        }
    }
}

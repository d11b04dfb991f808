/*
 * Runs an OAuth 2.0 authorization-code sign-in with PKCE against an OpenID Connect issuer,
 * receiving the browser redirect on a local loopback HTTP listener or through the app's custom
 * scheme. StartLoopback or StartForScheme create the verifier, challenge, state and
 * AuthorizationUrl once per instance. The caller opens AuthorizationUrl, gets the redirected
 * address from WaitForLoopbackRedirect or from the platform, and hands it to Complete, which
 * checks address and state and returns the code. Exchange then trades that code for tokens. State
 * and verifier live only in the instance, so every step must use the same one; Dispose stops the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bars.Online
{
    public sealed class BarsIdentitySignIn : IDisposable
    {
        /// <summary>
        /// Read from the environment on every access, and the endpoints below derive from it, so a
        /// change to the variable between building AuthorizationUrl and calling Exchange would send
        /// the two requests to different issuers.
        /// </summary>
        public static string Issuer => Environment.GetEnvironmentVariable("BARS_IDENTITY_ISSUER") ?? "https://auth.identity.example/id/realms/zendador";
        public static string AuthorizationEndpoint => Issuer + "/protocol/openid-connect/auth";
        public static string TokenEndpoint => Issuer + "/protocol/openid-connect/token";
        public const string ClientId = "YOUR_CLIENT_ID";
        // The redirect a phone uses: the app's own scheme, which Android hands
        // back to the running app.
        public const string AndroidRedirectUri = "com.example.barsorbadge3d:/oauth2redirect";
        /// <summary>
        /// Must agree with the redirect URI built in StartLoopback and with the path
        /// WaitForLoopbackRedirect accepts.
        /// </summary>
        public const string LoopbackPath = "/oauth2redirect";
        public const string Scope = "openid profile email";
        /// <summary>
        /// Caps a browser's request head, and is reused as the longest string allowed in the token
        /// JSON.
        /// </summary>
        public const int MaxRequestHeadBytes = 16 * 1024;
        public const int RedirectWaitMillis = 5 * 60 * 1000;
        /// <summary>
        /// Serves both as the idle limit per loopback connection and as the token client's HTTP
        /// timeout.
        /// </summary>
        public const int ExchangeTimeoutMillis = 20 * 1000;
        public const int MaxTokenResponseBytes = 64 * 1024;
        /// <summary>
        /// Sent with a 200 only to a request for the redirect path; anything else gets a plain 404.
        /// </summary>
        public const string ReturnPage =
            "<!doctype html><html><head><meta charset=\"utf-8\">"
            + "<title>Bars or Badge 3D</title></head><body style=\"font-family:sans-serif;background:#111;color:#eee;padding:2em\">"
            + "<h1>Signed in</h1><p>You can close this page and return to the game.</p></body></html>";

        /// <summary>
        /// Null in the custom-scheme flow, which WaitForLoopbackRedirect refuses.
        /// </summary>
        readonly TcpListener listener;
        /// <summary>
        /// 48 random bytes encode to 64 base64url characters, inside the 43 to 128 range PKCE
        /// allows for a verifier.
        /// </summary>
        readonly string codeVerifier;
        bool disposed;

        public string RedirectUri { get; }
        public int LoopbackPort { get; }
        public string State { get; }
        public string CodeChallenge { get; }
        public string AuthorizationUrl { get; }

        public string CodeVerifier => codeVerifier;

        /// <summary>
        /// The challenge has to be computed from the finished verifier, so the order here matters;
        /// random is called twice, for 48 bytes and then 24 bytes of state (32 characters).
        /// </summary>
        BarsIdentitySignIn(string redirectUri, int loopbackPort, TcpListener listener, Func<int, byte[]> random)
        {
            this.listener = listener;
            RedirectUri = redirectUri;
            LoopbackPort = loopbackPort;
            codeVerifier = Base64Url(random(48));
            using (var sha = SHA256.Create())
                CodeChallenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
            State = Base64Url(random(24));
            // Every parameter is percent-escaped; code_challenge_method S256 names the SHA-256
            // challenge built above.
            AuthorizationUrl = AuthorizationEndpoint
                               + "?response_type=code"
                               + "&client_id=" + Uri.EscapeDataString(ClientId)
                               + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                               + "&scope=" + Uri.EscapeDataString(Scope)
                               + "&state=" + Uri.EscapeDataString(State)
                               + "&code_challenge=" + Uri.EscapeDataString(CodeChallenge)
                               + "&code_challenge_method=S256";
        }

        /// <summary>
        /// The loopback ports the sign-in tries in turn; the first free one is bound.
        /// </summary>
        public static readonly int[] LoopbackPorts = { 47121, 47122, 47123, 47124, 47125 };

        /// <summary>
        /// Binds the first port in LoopbackPorts that starts, with a backlog of one, and hands the
        /// running listener to the new object, which owns it until Dispose. If none binds, it
        /// throws.
        /// </summary>
        public static BarsIdentitySignIn StartLoopback(Func<int, byte[]> random = null)
        {
            foreach (var candidate in LoopbackPorts)
            {
                var listener = new TcpListener(IPAddress.Loopback, candidate);
                try
                {
                    listener.Start(1);
                }
                catch (SocketException)
                {
                    // Taken; try the next one.
                    continue;
                }
                return new BarsIdentitySignIn(
                    "http://127.0.0.1:" + candidate.ToString(CultureInfo.InvariantCulture) + LoopbackPath,
                    candidate,
                    listener,
                    random ?? RandomBytes);
            }
            // The message names the port range literally, so it needs editing along with
            // LoopbackPorts.
            throw new InvalidOperationException(
                "Every loopback port the sign-in may use (47121 to 47125) is taken on this machine.");
        }

        /// <summary>
        /// A sign-in the platform completes itself, with no loopback listener:
        /// the redirect is the game's own custom scheme, which Android hands
        /// back to the running app.
        /// </summary>
        public static BarsIdentitySignIn StartForScheme(Func<int, byte[]> random = null)
        {
            // Port 0 and no listener: the redirected address reaches Complete through the
            // platform.
            return new BarsIdentitySignIn(AndroidRedirectUri, 0, null, random ?? RandomBytes);
        }

        /// <summary>
        /// Waits for the browser's redirect. A caller's cancellation token
        /// stops the listener.
        /// </summary>
        public async Task<string> WaitForLoopbackRedirect(CancellationToken cancel = default(CancellationToken))
        {
            // Accepts connections one after another until a GET for the redirect path arrives,
            // answering stray requests with 404 and going on. Only the caller's token ends the
            // wait early; there is no overall timeout here.
            if (listener == null)
            {
                throw new InvalidOperationException(
                    "This sign-in redirects through the app's scheme, not a loopback port.");
            }
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                TcpClient client;
                // Stopping the listener is the only way to interrupt a pending accept; the catches
                // below turn the resulting error into OperationCanceledException when the token
                // fired and rethrow it otherwise.
                using (cancel.Register(() =>
                    {
                        try { listener.Stop(); }
                        catch (Exception) { /* already stopped */ }
                    }))
                {
                    try
                    {
                        client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        cancel.ThrowIfCancellationRequested();
                        throw;
                    }
                    catch (InvalidOperationException)
                    {
                        // EndAccept after the listener was stopped by cancellation.
                        cancel.ThrowIfCancellationRequested();
                        throw;
                    }
                }
                // Each connection and its stream are closed after its single response, the
                // Connection: close header telling the browser so.
                using (client)
                using (var stream = client.GetStream())
                {
                    string head;
                    // A connection that sends no request in time is closed so the next one in the
                    // backlog can be read.
                    using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    using (idle.Token.Register(() => client.Close()))
                    {
                        idle.CancelAfter(ExchangeTimeoutMillis);
                        try
                        {
                            head = await ReadHead(stream, idle.Token).ConfigureAwait(false);
                        }
                        catch (Exception) when (idle.IsCancellationRequested && !cancel.IsCancellationRequested)
                        {
                            continue;
                        }
                        catch (Exception) when (cancel.IsCancellationRequested)
                        {
                            cancel.ThrowIfCancellationRequested();
                            throw;
                        }
                    }
                    var target = RequestTarget(head);
                    // Only the exact path or the path followed by a query counts:
                    // "/oauth2redirect?code=x" matches, "/favicon.ico" and "/oauth2redirectX" get
                    // a 404.
                    var ours = target != null && (target == LoopbackPath || target.StartsWith(LoopbackPath + "?", StringComparison.Ordinal));
                    var page = Encoding.UTF8.GetBytes(ours ? ReturnPage : "not found");
                    var headerText = (ours ? "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8" : "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain")
                                     + "\r\nContent-Length: " + page.Length.ToString(CultureInfo.InvariantCulture)
                                     + "\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n";
                    var headerBytes = Encoding.ASCII.GetBytes(headerText);
                    // Writes use the caller's token, not the idle one, whose registration has
                    // already been disposed.
                    await stream.WriteAsync(headerBytes, 0, headerBytes.Length, cancel).ConfigureAwait(false);
                    await stream.WriteAsync(page, 0, page.Length, cancel).ConfigureAwait(false);
                    await stream.FlushAsync(cancel).ConfigureAwait(false);
                    if (!ours)
                    {
                        continue;
                    }
                    return "http://127.0.0.1:" + LoopbackPort.ToString(CultureInfo.InvariantCulture) + target;
                }
            }
        }

        public string Complete(string redirectedUrl)
        {
            if (string.IsNullOrEmpty(redirectedUrl))
            {
                throw new BarsIdentityException("The sign-in did not come back with an address.");
            }
            var query = Query(redirectedUrl);
            if (!string.Equals(RedirectBase(redirectedUrl), RedirectUri, StringComparison.Ordinal))
            {
                throw new BarsIdentityException("The sign-in came back to a different address than it left from.");
            }
            string error;
            // An error answer from the server is reported before the state is checked, with the
            // description preferred over the bare error code and access_denied shown as a
            // cancellation.
            if (query.TryGetValue("error", out error))
            {
                string description;
                query.TryGetValue("error_description", out description);
                throw new BarsIdentityException(error == "access_denied"
                    ? "The sign-in was cancelled."
                    : "The identity server refused the sign-in: " + (string.IsNullOrEmpty(description) ? error : description));
            }
            string state;
            // Must match this instance's State exactly; a redirect meant for another sign-in fails
            // here.
            if (!query.TryGetValue("state", out state) || state != State)
            {
                throw new BarsIdentityException("The sign-in came back with a state this game did not make.");
            }
            string code;
            // A code that is missing, empty or longer than 4096 characters is refused.
            if (!query.TryGetValue("code", out code) || string.IsNullOrEmpty(code) || code.Length > 4096)
            {
                throw new BarsIdentityException("The sign-in came back without a code.");
            }
            return code;
        }

        /// <summary>
        /// Posts the code with the original redirect URI and the verifier that matches the
        /// challenge sent earlier. The answer is checked in order: size, JSON parse within limits,
        /// object kind, HTTP status, then access-token length.
        /// </summary>
        public async Task<BarsIdentityTokens> Exchange(string code, IBarsIdentityHttp http = null, CancellationToken cancel = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentException("A code is needed.", "code");
            }
            var body = "grant_type=authorization_code"
                       + "&client_id=" + Uri.EscapeDataString(ClientId)
                       + "&code=" + Uri.EscapeDataString(code)
                       + "&redirect_uri=" + Uri.EscapeDataString(RedirectUri)
                       + "&code_verifier=" + Uri.EscapeDataString(codeVerifier);
            var answer = await (http ?? BarsIdentityHttp.Shared).PostForm(TokenEndpoint, body, cancel).ConfigureAwait(false);
            // A token answer is a few hundred bytes. One this large is not one.
            if (answer.Item2 != null && answer.Item2.Length > MaxTokenResponseBytes)
            {
                throw new BarsIdentityException("The identity server's answer was too large.");
            }
            BarsJsonValue json;
            try
            {
                // A blank body becomes "{}", so a blank 400 falls through to the status-number
                // message below and a blank 200 to the missing-token message.
                json = BarsBoundedJson.Parse(string.IsNullOrWhiteSpace(answer.Item2) ? "{}" : answer.Item2,
                    new BarsJsonLimits { maxCharacters = MaxTokenResponseBytes, maxDepth = 8, maxStringLength = MaxRequestHeadBytes, maxContainerItems = 64 });
            }
            catch (BarsJsonException)
            {
                throw new BarsIdentityException("The identity server returned an unreadable answer.");
            }
            if (json.kind != BarsJsonKind.Object)
            {
                throw new BarsIdentityException("The identity server returned an unreadable answer.");
            }
            // The body is parsed before the status is looked at so that a refusal can show
            // error_description, or error when there is no description.
            var status = answer.Item1;
            if (status < 200 || status > 299)
            {
                var detail = json.OptString("error_description", json.OptString("error", ""));
                throw new BarsIdentityException(string.IsNullOrEmpty(detail) ? "The identity server refused the code (" + status.ToString(CultureInfo.InvariantCulture) + ")." : "The identity server refused the code: " + detail);
            }
            var accessToken = json.OptString("access_token", "");
            // A missing or empty token, or one under 32 characters, is treated as no token.
            if (accessToken.Length < 32)
            {
                throw new BarsIdentityException("The identity server answered without an access token.");
            }
            // Absent optional members come back as "" or 0.
            return new BarsIdentityTokens
            {
                accessToken = accessToken,
                expiresInSeconds = json.OptInt("expires_in", 0),
                refreshToken = json.OptString("refresh_token", ""),
                idToken = json.OptString("id_token", ""),
                scope = json.OptString("scope", "")
            };
        }

        /// <summary>
        /// Safe to call more than once; a second call returns at once, and failures while stopping
        /// are swallowed.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            try
            {
                listener?.Stop();
            }
            catch (Exception)
            {
                // Nothing is waiting on it.
            }
        }

        /// <summary>
        /// Cryptographic RNG used when the factories are not given their own generator.
        /// </summary>
        static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// Standard Base64 switched to the URL alphabet with padding dropped: 32 bytes give 43
        /// characters, 48 give 64.
        /// </summary>
        public static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Reads 4096-byte chunks until a blank line or end of stream and returns everything read
        /// as ASCII, including any bytes past the blank line from the same chunk. Over
        /// MaxRequestHeadBytes it throws; a connection closed without data gives "".
        /// </summary>
        static async Task<string> ReadHead(NetworkStream stream, CancellationToken cancel)
        {
            var bytes = new byte[4096];
            var collected = new List<byte>();
            while (true)
            {
                var read = await stream.ReadAsync(bytes, 0, bytes.Length, cancel).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }
                collected.AddRange(new ArraySegment<byte>(bytes, 0, read));
                if (collected.Count > MaxRequestHeadBytes)
                {
                    throw new BarsIdentityException("The browser's request was too large.");
                }
                if (IndexOfBlankLine(collected) >= 0)
                {
                    break;
                }
            }
            return Encoding.ASCII.GetString(collected.ToArray());
        }

        /// <summary>
        /// Finds CR LF CR LF and returns the index of its last byte, or -1; it rescans from the
        /// start after every chunk.
        /// </summary>
        static int IndexOfBlankLine(List<byte> bytes)
        {
            for (var i = 3; i < bytes.Count; i++)
            {
                if (bytes[i - 3] == 13 && bytes[i - 2] == 10 && bytes[i - 1] == 13 && bytes[i] == 10)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Takes the first line's second space-separated token: "GET /oauth2redirect?x=1 HTTP/1.1"
        /// gives "/oauth2redirect?x=1". Other methods and targets not starting with "/" give null.
        /// </summary>
        public static string RequestTarget(string head)
        {
            if (string.IsNullOrEmpty(head))
            {
                return null;
            }
            var firstLine = head.IndexOf("\r\n", StringComparison.Ordinal);
            var line = firstLine < 0 ? head : head.Substring(0, firstLine);
            var parts = line.Split(' ');
            if (parts.Length < 2 || parts[0] != "GET" || !parts[1].StartsWith("/", StringComparison.Ordinal))
            {
                return null;
            }
            return parts[1];
        }

        /// <summary>
        /// Everything before the first ? or #, or the whole address when neither occurs.
        /// </summary>
        static string RedirectBase(string url)
        {
            var cut = url.IndexOfAny(new[] { '?', '#' });
            return cut < 0 ? url : url.Substring(0, cut);
        }

        /// <summary>
        /// Decodes the pairs between ? and any #; + becomes a space before percent-decoding, so
        /// "a+b%2B" reads "a b+". A name with no = gets "", empty pairs are skipped, and a repeated
        /// name keeps its first value, so "state=a&amp;state=b" gives "a".
        /// </summary>
        public static Dictionary<string, string> Query(string url)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var query = url.IndexOf('?');
            if (query < 0)
            {
                return result;
            }
            var pairs = url.Substring(query + 1);
            var fragment = pairs.IndexOf('#');
            if (fragment >= 0)
            {
                pairs = pairs.Substring(0, fragment);
            }
            foreach (var pair in pairs.Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                var equals = pair.IndexOf('=');
                var name = Uri.UnescapeDataString((equals < 0 ? pair : pair.Substring(0, equals)).Replace('+', ' '));
                var value = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                if (!result.ContainsKey(name))
                {
                    result[name] = value;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Filled by Exchange; optional members stay "" and expiresInSeconds 0 when the server leaves
    /// them out.
    /// </summary>
    public sealed class BarsIdentityTokens
    {
        public string accessToken;
        public int expiresInSeconds;
        public string refreshToken = "";
        public string idToken = "";
        public string scope = "";
    }

    /// <summary>
    /// Carries the plain-language messages thrown by Complete, Exchange and ReadHead.
    /// </summary>
    public sealed class BarsIdentityException : Exception
    {
        public BarsIdentityException(string message) : base(message) { }
    }

    public sealed class BarsIdentityHttp : IBarsIdentityHttp
    {
        /// <summary>
        /// Exchange falls back to this one shared instance when no IBarsIdentityHttp is passed in.
        /// </summary>
        public static readonly BarsIdentityHttp Shared = new BarsIdentityHttp();

        readonly HttpClient client;

        /// <summary>
        /// Returns the status code and the whole body as text without throwing on a non-2xx status;
        /// Exchange decides what the status means and checks the body's size after it has been
        /// read.
        /// </summary>
        public async Task<(int, string)> PostForm(string url, string formBody, CancellationToken cancel)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(formBody, Encoding.UTF8, "application/x-www-form-urlencoded")
            };
            using (request)
            {
                request.Headers.Accept.ParseAdd("application/json");
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    var body = response.Content == null
                        ? ""
                        : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ((int)response.StatusCode, body);
                }
            }
        }

        public BarsIdentityHttp()
        {
            // Redirects are not followed, so a 3xx reaches Exchange as its own status and is
            // refused as a non-2xx answer; cookies are neither sent nor kept.
            client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            {
                Timeout = TimeSpan.FromMilliseconds(BarsIdentitySignIn.ExchangeTimeoutMillis)
            };
        }
    }
}

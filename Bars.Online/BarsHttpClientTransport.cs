/*
 * Checks and normalizes the matchmaking server address, holds the wire limits, and sends requests
 * through the platform HttpClient. NormalizeServerUrl parses the trimmed address with BarsJavaUri,
 * then decides from scheme and host whether cleartext is allowed. BarsSelfHostedAddress judges the
 * private ranges twice: first on the host as typed, then inside SendAsync on every address the
 * name resolves to. SendAsync turns timeouts and transport failures into IOException and its own
 * refusals into BarsOnlineException, which BarsOnlineClient tells apart. PathSegment holds every
 * identifier placed in a URL path to one narrow pattern.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Bars.Online;

/// <summary>
/// Form-posting counterpart of IBarsOnlineHttp, with no token or timeout parameters and a body
/// passed in as ready text.
/// </summary>
public interface IBarsIdentityHttp
{
    /// Posts a form body to the url and returns the status and the response text.
    Task<(int status, string response)> PostForm(string url, string formBody, CancellationToken cancel);
}

public static class BarsOnlineContract
{
    public const int Protocol = 1;
    /// <summary>
    /// Counted in UTF-8 bytes of the JSON body, so 16,384 ASCII characters fit but fewer multi-byte
    /// ones do.
    /// </summary>
    public const int MaxRequestBytes = 16 * 1024;
    /// <summary>
    /// 2 MiB; SendAsync counts bytes as they arrive and stops with response_too_large once the
    /// total passes 2,097,152.
    /// </summary>
    public const int MaxResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// SendAsync adds this to ReadTimeoutMillis for one overall deadline: 5,000 + 7,000 = 12,000 ms
    /// per request.
    /// </summary>
    public const int ConnectTimeoutMillis = 5_000;
    public const int ReadTimeoutMillis = 7_000;
    /// <summary>
    /// BarsOnlineClient.GetTicket waits this long before every ticket read.
    /// </summary>
    public const int RetryDelayMillis = 400;
    public const string SelfHostedRefusal =
        "A server on your own network is joined by its address there (10.x, 172.16-31.x, 192.168.x or this device); anything else needs HTTPS.";

    /// <summary>
    /// 8 to 128 letters, digits, underscores or hyphens and nothing else, so no '/', '.', '?' or
    /// '%' can reach a path.
    /// </summary>
    private static readonly Regex Identifier = new Regex("^[A-Za-z0-9_-]{8,128}$", RegexOptions.CultureInvariant);
    private static readonly string[] LocalHosts = { "127.0.0.1", "localhost", "10.0.2.2" };

    public static string? NormalizeServerUrl(string? baseUrl, bool allowLocalCleartext, bool allowSelfHostedCleartext = false)
    {
        // A null address becomes "", which parses as an empty reference with no host and so ends
        // in the "needs a host" error below.
        var candidate = KotlinTrim(baseUrl ?? "").TrimEnd('/');
        BarsJavaUri uri;
        try { uri = BarsJavaUri.Parse(candidate); }
        catch (BarsJavaUri.SyntaxException) { throw new ArgumentException("The matchmaking server address is invalid."); }
        // Any user info, query or fragment is refused, even an empty one: a bare "?" or "#" still
        // sets query or fragment to "".
        if (uri.userInfo != null || uri.query != null || uri.fragment != null)
            throw new ArgumentException("The matchmaking server address must not contain credentials, a query, or a fragment.");
        // The host is null for an address without an authority, e.g. "localhost:8080", which
        // parses as scheme "localhost" with an opaque part; an IPv6 host keeps its brackets, e.g.
        // "[::1]".
        var host = uri.host?.ToLowerInvariant();
        if (host == null) throw new ArgumentException("The matchmaking server address needs a host.");
        var allowed = uri.scheme == "https"
                      || (uri.scheme == "http" && ((allowLocalCleartext && LocalHosts.Contains(host))
                                                   || (allowSelfHostedCleartext
                                                       && BarsSelfHostedAddress.IsPrivateLiteral(host))));
        // The refusal text depends on which cleartext mode the caller asked for, not on which test
        // failed.
        if (!allowed)
            throw new ArgumentException(allowSelfHostedCleartext
                ? SelfHostedRefusal
                : "HTTPS is required except for the local debug emulator endpoint.");
        return candidate;
    }

    // --- Kotlin String semantics, so a URL built here is the one the engine would build ---------------

    /// Kotlin's Char.isWhitespace: a space, '\t' to '\r', U+001C to U+001F, and everything whose category
    /// is Space_Separator / Line_Separator / Paragraph_Separator.
    public static bool KotlinWhitespace(char c)
    {
        // Tab through carriage return (9 to 13) and 0x1C to 0x1F are checked by range; a no-break
        // space, U+00A0, is a SpaceSeparator and so also counts.
        if (c == ' ' || (c >= '\t' && c <= '\r') || (c >= 0x1C && c <= 0x1F)) return true;
        var category = CharUnicodeInfo.GetUnicodeCategory(c);
        return category == System.Globalization.UnicodeCategory.SpaceSeparator
               || category == System.Globalization.UnicodeCategory.LineSeparator
               || category == System.Globalization.UnicodeCategory.ParagraphSeparator;
    }

    /// String.kt trim(): Char.isWhitespace above, at both ends.
    public static string KotlinTrim(string value)
    {
        // Two indices close in from both ends; an empty or all-whitespace string leaves start
        // equal to end and returns "".
        int start = 0, end = value.Length;
        while (start < end && KotlinWhitespace(value[start])) start++;
        while (end > start && KotlinWhitespace(value[end - 1])) end--;
        return value.Substring(start, end - start);
    }

    /// <summary>
    /// Returns the value unchanged when it matches Identifier; null, "abc" (too short) and
    /// "ab/cdefgh" all throw ArgumentException before any URL is built.
    /// </summary>
    public static string PathSegment(string? value)
    {
        if (value == null || !Identifier.IsMatch(value)) throw new ArgumentException("Invalid matchmaking identifier.");
        return value;
    }
}

public sealed class BarsOnlineException : Exception
{
    /// <summary>
    /// Machine-readable reason, such as a server's "version_conflict", "http_500",
    /// "connection_lost" or SendAsync's "public_address_refused".
    /// </summary>
    public readonly string code;
    /// <summary>
    /// HTTP status behind the refusal, or 0, the default, when no answer came.
    /// </summary>
    public readonly int status;
    public BarsOnlineException(string code, string message, int status = 0, Exception? inner = null)
        : base(message, inner) { this.code = code; this.status = status; }
}

/// Builds the platform's HTTP client — and refuses a self-hosted entry that resolves somewhere it cannot
/// be on the local network before ever connecting there. The hostname check is a refusal to connect, not
/// proof that a DNS Rebinding attack is impossible: the handler resolves the name again when it connects.
public sealed class BarsHttpClientTransport : IBarsOnlineHttp, IDisposable
{
    private readonly System.Net.Http.HttpClient client;

    public BarsHttpClientTransport()
    {
        // Redirects are left unfollowed so a 3xx comes back to SendAsync, and no cookies are kept
        // between requests.
        var handler = new System.Net.Http.HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        };
        // The client's own timeout is switched off; each SendAsync sets its deadline on a linked
        // token instead, so one client serves calls with different timeouts.
        client = new System.Net.Http.HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Disposes the client, and with it the handler it was built on.
    /// </summary>
    public void Dispose() => client.Dispose();

    /// <summary>
    /// Checks run in order: cleartext address, request size, send, status, bounded body read. A
    /// caller's cancellation surfaces as OperationCanceledException; only the deadline becomes
    /// IOException.
    /// </summary>
    public async Task<(int status, string response)> SendAsync(
        string method, string url, string? accessToken, string? jsonBody,
        int connectTimeoutMillis, int readTimeoutMillis, CancellationToken cancel)
    {
        // Linked to the caller's token, so either the caller or the deadline cancels both the send
        // and the reads.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // One deadline covers connecting and reading together.
        timeout.CancelAfter(connectTimeoutMillis + readTimeoutMillis);
        var uri = new Uri(url);
        // Only cleartext requests are screened; an https URL goes straight to the send.
        if (uri.Scheme == Uri.UriSchemeHttp)
        {
            System.Net.IPAddress[] addresses;
            // A name that does not resolve becomes IOException, which BarsOnlineClient reports as
            // connection_lost.
            try { addresses = await System.Net.Dns.GetHostAddressesAsync(uri.DnsSafeHost).ConfigureAwait(false); }
            catch (System.Net.Sockets.SocketException failure) { throw new IOException(failure.Message, failure); }
            if (addresses.Length == 0 || !addresses.All(BarsSelfHostedAddress.IsPrivate))
                throw new BarsOnlineException("public_address_refused",
                    "That server is not on your own network, so it is not joined without encryption.");
        }
        // The full url is sent as given; the Uri parsed above only feeds the address check.
        using var request = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), url);
        request.Headers.TryAddWithoutValidation("accept", "application/json");
        // no-cache and no-store tell caches on the way neither to reuse nor to keep the answer.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        // Without a token no authorization header is sent at all.
        if (accessToken != null) request.Headers.TryAddWithoutValidation("authorization", "Bearer " + accessToken);
        // A null body sends no content and no content-type; an empty string still sends an empty
        // body typed as JSON.
        if (jsonBody != null)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(jsonBody);
            // Checked before any connection is made; this ArgumentException is not turned into a
            // network error by the client.
            if (bytes.Length > BarsOnlineContract.MaxRequestBytes) throw new ArgumentException("Matchmaking request is too large.");
            request.Content = new System.Net.Http.ByteArrayContent(bytes);
            request.Content.Headers.TryAddWithoutValidation("content-type", "application/json; charset=utf-8");
        }
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be read under
            // the byte limit below instead of being buffered whole.
            using var response = await client.SendAsync(
                request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // A 3xx leaves here with an empty body, which BarsOnlineClient then reports with a
            // code such as "http_302", since no JSON code can be read.
            var status = (int)response.StatusCode;
            // Redirects are not followed, and their body is not read.
            if (status is >= 300 and <= 399) return (status, "");
            using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // Collects the body in 4,096-byte reads.
            var output = new MemoryStream();
            var buffer = new byte[4096];
            var total = 0;
            while (true)
            {
                // Each read observes the deadline too, so a server that sends slowly still times
                // out.
                var read = await stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false);
                if (read <= 0) break;
                total += read;
                // The total is checked before the chunk is written, so at most 2,097,152 bytes are
                // ever kept.
                if (total > BarsOnlineContract.MaxResponseBytes)
                    throw new BarsOnlineException("response_too_large", "The matchmaking response was too large.", status);
                output.Write(buffer, 0, read);
            }
            // Decoded as UTF-8 whatever charset the response declares.
            return (status, System.Text.Encoding.UTF8.GetString(output.ToArray()));
        }
        catch (OperationCanceledException failure) when (!cancel.IsCancellationRequested)
        {
            // Reached only when the deadline fired and the caller had not cancelled; an
            // HttpRequestException from a failed connection also leaves as IOException.
            throw new IOException("The request timed out.", failure);
        }
        catch (System.Net.Http.HttpRequestException failure) { throw new IOException(failure.Message, failure); }
    }
}

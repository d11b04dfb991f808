using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Bars.Online;

/// Wraps an HTTP layer and records everything a session sends and receives, in the order it happened;
/// the recording is what the replay below is fed.
public sealed class BarsRecordingHttp : IBarsOnlineHttp
{
    private readonly IBarsOnlineHttp inner;
    private readonly List<BarsOnlineExchange> exchanges = new List<BarsOnlineExchange>();

    public BarsRecordingHttp(IBarsOnlineHttp inner) { this.inner = inner; }

    /// <summary>
    /// This is the live list, not a copy; read it once no send is in flight.
    /// </summary>
    public IReadOnlyList<BarsOnlineExchange> Exchanges => exchanges;

    public async Task<(int status, string response)> SendAsync(
        string method, string url, string? accessToken, string? jsonBody,
        int connectTimeoutMillis, int readTimeoutMillis, CancellationToken cancel)
    {
        // Recording happens after the inner call returns, so a send that throws leaves no exchange
        // behind.
        var result = await inner.SendAsync(
            method, url, accessToken, jsonBody, connectTimeoutMillis, readTimeoutMillis, cancel).ConfigureAwait(false);
        // Concurrent sends may finish in any order; the list holds them in order of completion.
        lock (exchanges)
        {
            exchanges.Add(new BarsOnlineExchange
            {
                method = method,
                path = BarsOnlineTranscript.RelativePath(url),
                requestKeys = BarsOnlineTranscript.Keys(jsonBody),
                status = result.status,
                response = result.response,
            });
        }
        return result;
    }
}

/// Answers a session from a recording, in order, and refuses any question the recording did not contain —
/// a transcript tells you what the exchanges were, and a replay that papers over the difference proved
/// nothing.
public sealed class BarsReplayHttp : IBarsOnlineHttp
{
    private readonly BarsOnlineExchange[] exchanges;
    private int next;

    public BarsReplayHttp(BarsOnlineExchange[] exchanges)
    {
        this.exchanges = exchanges ?? throw new ArgumentNullException(nameof(exchanges));
    }

    /// <summary>
    /// Zero once every recorded exchange was asked for, which a test can check at the end.
    /// </summary>
    public int Remaining => exchanges.Length - next;

    public Task<(int status, string response)> SendAsync(
        string method, string url, string? accessToken, string? jsonBody,
        int connectTimeoutMillis, int readTimeoutMillis, CancellationToken cancel)
    {
        if (next >= exchanges.Length)
            throw new InvalidOperationException("The online transcript has no answer for " + method + " " + BarsOnlineTranscript.RelativePath(url) + ".");
        var expected = exchanges[next];
        var path = BarsOnlineTranscript.RelativePath(url);
        var keys = BarsOnlineTranscript.Keys(jsonBody);
        // The path is compared by shape, so identifiers may differ; body keys must match exactly,
        // while token, body values and timeouts are not compared.
        if (expected.method != method
            || BarsOnlineTranscript.Shape(expected.path) != BarsOnlineTranscript.Shape(path)
            || expected.requestKeys != keys)
            throw new InvalidOperationException(
                "The online transcript expected " + expected.method + " "
                + BarsOnlineTranscript.Shape(expected.path) + " {" + expected.requestKeys
                + "} but the session sent " + method + " " + BarsOnlineTranscript.Shape(path) + " {" + keys + "}.");
        next++;
        return Task.FromResult((expected.status, expected.response));
    }
}

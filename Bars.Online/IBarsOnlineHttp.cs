/*
 * Declares the one call every transport answers, live, recording or replay, and the six kinds a
 * parsed JSON value can take.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Bars.Online;

public interface IBarsOnlineHttp
{
    Task<(int status, string response)> SendAsync(
        string method,
        string url,
        string? accessToken,
        string? jsonBody,
        int connectTimeoutMillis,
        int readTimeoutMillis,
        CancellationToken cancel);
}

public enum BarsJsonKind
{
    Null = 0,
    Boolean = 1,
    Number = 2,
    String = 3,
    Array = 4,
    Object = 5,
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bars.Online;

/// One live exchange as the transcript records it: how it was asked for, and what came back.
/// [requestKeys] stands for the request body without its values — methods and endpoint names are the
/// contract, the values are data — and [response] is the raw JSON text the server returned, replayed verbatim.
public sealed class BarsOnlineExchange
{
    public string method;
    public string path;
    public string requestKeys;
    public int status;
    public string response;
    public BarsOnlineExchange() { }
}

/// The JSON form of a transcript. `{"schemaVersion":1,"exchanges":[{"method","path","requestKeys","status","response"}]}`.
public static class BarsOnlineTranscript
{
    /// Where an exchange is recorded, relative to the origin: /matches/<id>, not
    /// https://host/matches/<id>.
    private static readonly Regex Origin = new Regex("^https?://[^/]+", RegexOptions.CultureInvariant);

    /// A path segment that looks like an identifier is compared as /{id}, unless it is one of the known
    /// endpoint names, so the same route with different identifiers is the same conversation.
    private static readonly Regex Identifier = new Regex("/[A-Za-z0-9_-]{8,128}(?=/|$)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Names in this set are kept as written; those shorter than eight characters never match the
    /// pattern anyway.
    /// </summary>
    private static readonly HashSet<string> KnownSegments = new HashSet<string>(StringComparer.Ordinal)
    {
        "sessions", "tickets", "matches", "commissary", "purchases", "side-hustles", "interactions",
        "room-walks", "room-events", "reactions", "incidents", "character", "character-profile",
        "character-lived", "character-personality", "character-days", "character-document", "answers",
        "personality-quiz", "personality-offers", "property-actions",
    };

    /// <summary>
    /// Only an http or https origin is removed; any other url is recorded whole.
    /// </summary>
    public static string RelativePath(string url) => Origin.Replace(url, "");

    /// <summary>
    /// Substring(1) drops the leading '/' before the lookup, so "/matches/abc12345/answers" becomes
    /// "/matches/{id}/answers".
    /// </summary>
    public static string Shape(string path) => Identifier.Replace(path, match =>
        KnownSegments.Contains(match.Value.Substring(1)) ? match.Value : "/{id}");

    /// The sorted keys of a JSON object, or "" when the body is not one; the body itself is never
    /// recorded, so no account identifier is.
    public static string Keys(string body)
    {
        // A null or empty body gives "", the same as an array or a scalar, so those bodies are not
        // told apart.
        if (string.IsNullOrEmpty(body)) return "";
        var value = BarsBoundedJson.Parse(body, new BarsJsonLimits());
        // Only top-level keys are listed; nested keys and all values are left out.
        return value.kind == BarsJsonKind.Object
            ? string.Join(",", System.Linq.Enumerable.OrderBy(value.Keys, k => k, StringComparer.Ordinal)) : "";
    }

    public static string Write(IEnumerable<BarsOnlineExchange> exchanges)
    {
        // Version 1 here is the only one Read accepts.
        var builder = new StringBuilder("{\"schemaVersion\":1,\"exchanges\":[");
        var first = true;
        foreach (var exchange in exchanges)
        {
            if (!first) builder.Append(',');
            first = false;
            builder.Append(new BarsJsonObjectWriter()
                .Add("method", exchange.method)
                .Add("path", exchange.path)
                .Add("requestKeys", exchange.requestKeys)
                .Add("status", exchange.status)
                .Add("response", exchange.response));
        }
        return builder.Append("]}").ToString();
    }

    public static BarsOnlineExchange[] Read(string text)
    {
        // Every recorded response sits inside the transcript as one string, hence the
        // 16M-character and 8M-string limits.
        var value = BarsBoundedJson.Parse(text, new BarsJsonLimits
        {
            maxCharacters = 16 * 1024 * 1024, maxStringLength = 8 * 1024 * 1024,
        });
        if (value.Int("schemaVersion") != 1)
            throw new BarsJsonException("invalid_response", "The online transcript is not schema 1.");
        return System.Linq.Enumerable.Select(value.Array("exchanges").Items, e => new BarsOnlineExchange
        {
            method = e.String("method"), path = e.String("path"), requestKeys = e.String("requestKeys"),
            status = e.Int("status"), response = e.String("response"),
        }).ToArray();
    }
}

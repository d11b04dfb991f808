/*
 * Parses a server address with java.net.URI's rules and keeps the scheme, user info, host, query
 * and fragment it finds. Parse runs ParseAll, which splits off a scheme, then reads either an
 * opaque part or a hierarchical part (authority, path, query) through ParseHierarchical, then a
 * fragment. An authority is first tried as a server (user info, bracketed IPv6, IPv4 or hostname,
 * port) by ParseServer, and otherwise accepted as a registry name that leaves host null. The scan
 * helpers return the position where a run ends; every failed check calls Fail, which throws
 * SyntaxException.
 */
using System;
using System.Globalization;

namespace Bars.Online;

/// The parts of java.net.URI's parser that a server address goes through: a scheme, an optional
/// authority (user info, host and port), the path, the query and the fragment, with the same refusals.
public sealed class BarsJavaUri
{
    /// <summary>
    /// Set as typed with its case kept: "HTTPS" stays "HTTPS".
    /// </summary>
    public string? scheme;
    public string? userInfo;
    /// <summary>
    /// Null when the authority is missing or is a registry name; a bracketed IPv6 host keeps its
    /// brackets.
    /// </summary>
    public string? host;
    /// <summary>
    /// Null when there is no '?'; "" when a '?' has nothing after it.
    /// </summary>
    public string? query;
    /// <summary>
    /// Null when there is no '#'; stored without the '#'.
    /// </summary>
    public string? fragment;
    /// <summary>
    /// The text being parsed; every position in the scan helpers indexes into it.
    /// </summary>
    private readonly string input;

    private const string Digit = "0123456789";
    private const string Alpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
    /// <summary>
    /// Together with letters and digits these are the unreserved characters, allowed unescaped in
    /// every part.
    /// </summary>
    private const string Mark = "-_.!~*'()";

    private static readonly string AlphaNum = Alpha + Digit;
    private static readonly string Unreserved = AlphaNum + Mark;
    private static readonly string Reserved = ";/?:@&=+$,[]";
    private static readonly string Uric = Reserved + Unreserved;
    private static readonly string Path = Unreserved + ":@&=+$,;/";
    private static readonly string UserInfo = Unreserved + ";:&=+$,";
    private static readonly string RegName = Unreserved + "$,;:@&=+";
    /// <summary>
    /// Adds brackets and '@' so one scan can test a whole authority, user info and IPv6 literal
    /// included.
    /// </summary>
    private static readonly string Server = UserInfo + AlphaNum + "-.:@[]";
    private static readonly string Scheme = AlphaNum + "+-.";

    /// <summary>
    /// Instances only come from Parse, which fills the fields before returning.
    /// </summary>
    private BarsJavaUri(string input) { this.input = input; }

    public static BarsJavaUri Parse(string text)
    {
        var uri = new BarsJavaUri(text);
        uri.ParseAll();
        return uri;
    }

    /// <summary>
    /// Always throws SyntaxException, so no statement after a Fail call runs.
    /// </summary>
    private void Fail(string message) => throw new SyntaxException(message);

    /// <summary>
    /// False past end, so callers can probe one position ahead without a bounds check.
    /// </summary>
    private bool At(int position, int end, char expected) => position < end && input[position] == expected;

    private static bool In(char value, string set) => set.IndexOf(value) >= 0;

    /// The first position holding a character of [stop], the end if there is none, or -1 when a
    /// character of [error] comes first.
    private int ScanStop(int start, int end, string error, string stop)
    {
        for (var position = start; position < end; position++)
        {
            var value = input[position];
            if (In(value, error)) return -1;
            if (In(value, stop)) return position;
        }
        return end;
    }

    /// <summary>
    /// Returns the first position not matched, counting from start; with escapes, %XX triplets and
    /// non-ASCII characters also pass, and a malformed '%' throws rather than ending the run.
    /// </summary>
    private int ScanChars(int start, int end, string set, bool escapes)
    {
        var position = start;
        while (position < end)
        {
            var value = input[position];
            if (In(value, set))
            {
                position++;
                continue;
            }
            if (!escapes) break;
            var after = ScanEscape(position, end, value);
            // ScanEscape made no progress: the character is neither in the set nor an escape, so
            // the run ends here.
            if (after <= position) break;
            position = after;
        }
        return position;
    }

    /// <summary>
    /// Returns the position after an escape that begins at start, or start itself when there is
    /// none.
    /// </summary>
    private int ScanEscape(int start, int end, char first)
    {
        if (first == '%')
        {
            // "%2F" needs both hex digits before end; "%2" at the end or "%zz" throws Malformed
            // escape pair.
            if (start + 3 <= end && Uri.IsHexDigit(input[start + 1]) && Uri.IsHexDigit(input[start + 2]))
                return start + 3;
            Fail("Malformed escape pair");
        }
        // A character above 128 that is not whitespace, a space separator or a control counts as
        // one allowed character, so "é" passes in a path while U+00A0 does not.
        if (first > 128
            && !char.IsWhiteSpace(first)
            && CharUnicodeInfo.GetUnicodeCategory(first) != UnicodeCategory.SpaceSeparator
            && !char.IsControl(first))
            return start + 1;
        return start;
    }

    private void CheckChars(int start, int end, string set, bool escapes, string what)
    {
        // The whole range must match; the part's name goes into the error, e.g. "Illegal character
        // in path".
        if (ScanChars(start, end, set, escapes) < end) Fail("Illegal character in " + what);
    }

    private void ParseAll()
    {
        var length = input.Length;
        // Looks for a ':' before any '/', '?' or '#'; -1 or no ':' means there is no scheme and
        // the whole text is read as hierarchical.
        var position = ScanStop(0, length, "/?#", ":");
        if (position >= 0 && At(position, length, ':'))
        {
            // ":x" has an empty scheme name, and "1http:..." fails because the first character
            // must be a letter.
            if (position == 0) Fail("Expected scheme name");
            if (!In(input[0], Alpha)) Fail("Illegal character in scheme name");
            CheckChars(1, position, Scheme, false, "scheme name");
            scheme = input.Substring(0, position);
            position++;
            // After "scheme:" a '/' means a hierarchical part; anything else, as in
            // "localhost:8080", is opaque and leaves host, user info and query null.
            if (At(position, length, '/'))
            {
                position = ParseHierarchical(position, length);
            }
            else
            {
                var opaqueEnd = ScanStop(position, length, "", "#");
                // Nothing after the colon, as in "mailto:", is refused.
                if (opaqueEnd <= position) Fail("Expected scheme-specific part");
                CheckChars(position, opaqueEnd, Uric, true, "opaque part");
                position = opaqueEnd;
            }
        }
        else
        {
            position = ParseHierarchical(0, length);
        }
        // A fragment may follow either form and is checked against Uric.
        if (At(position, length, '#'))
        {
            CheckChars(position + 1, length, Uric, true, "fragment");
            fragment = input.Substring(position + 1);
            position = length;
        }
        if (position < length) Fail("Expected end of URI");
    }

    private int ParseHierarchical(int start, int end)
    {
        var position = start;
        // Only "//" starts an authority; a single '/' begins the path.
        if (At(position, end, '/') && At(position + 1, end, '/'))
        {
            position += 2;
            // The authority runs to the first '/', '?' or '#'.
            var authorityEnd = ScanStop(position, end, "", "/?#");
            if (authorityEnd > position) position = ParseAuthority(position, authorityEnd);
            else if (authorityEnd >= end) Fail("Expected authority");
        }
        // The path may be empty; it ends at '?' or '#'.
        var pathEnd = ScanStop(position, end, "", "?#");
        CheckChars(position, pathEnd, Path, true, "path");
        position = pathEnd;
        if (At(position, end, '?'))
        {
            position++;
            var queryEnd = ScanStop(position, end, "", "#");
            CheckChars(position, queryEnd, Uric, true, "query");
            // Stored without the '?'.
            query = input.Substring(position, queryEnd - position);
            position = queryEnd;
        }
        return position;
    }

    /// A server authority where its characters allow one, else a registry name, which leaves no host.
    private int ParseAuthority(int start, int end)
    {
        // Each flag says whether the whole authority fits that character set; ParseServer is tried
        // only when the server set fits.
        var serverChars = ScanChars(start, end, Server, true) == end;
        var registryChars = ScanChars(start, end, RegName, true) == end;
        if (registryChars && !serverChars) return end;
        var position = start;
        SyntaxException? serverFailure = null;
        if (serverChars)
        {
            // A failed server parse is not final: the catch clears any user info or host it set
            // and rewinds to start, so the registry case can decide.
            try
            {
                position = ParseServer(start, end);
                // ParseServer must consume the entire authority.
                if (position < end) Fail("Expected end of authority");
            }
            catch (SyntaxException failure)
            {
                userInfo = null;
                host = null;
                serverFailure = failure;
                position = start;
            }
        }
        // Still short of end here only when the server parse failed or was not tried.
        if (position < end)
        {
            if (registryChars)
            {
                userInfo = null;
                host = null;
            }
            else
            {
                if (serverFailure != null) throw serverFailure;
                Fail("Illegal character in authority");
            }
        }
        // Once no exception was thrown, the authority is consumed to its end.
        return end;
    }

    private int ParseServer(int start, int end)
    {
        var position = start;
        // User info, if any, runs up to an '@'; without one the scan returns end and the host
        // starts at start.
        var at = ScanStop(position, end, "/?#", "@");
        if (at >= position && At(at, end, '@'))
        {
            CheckChars(position, at, UserInfo, true, "user info");
            userInfo = input.Substring(position, at - position);
            position = at + 1;
        }
        if (At(position, end, '['))
        {
            position++;
            var close = ScanStop(position, end, "/?#", "]");
            if (close > position && At(close, end, ']'))
            {
                ValidateIPv6(position, close);
                // Taken with its brackets: "[::1]", not "::1".
                host = input.Substring(position - 1, close - position + 2);
                position = close + 1;
            }
            else
            {
                Fail("Expected closing bracket for IPv6 address");
            }
        }
        else
        {
            // IPv4 is tried first; when it makes no progress (-1, or start) the same text is read
            // as a hostname.
            var hostEnd = ParseIPv4Address(position, end);
            if (hostEnd <= position) hostEnd = ParseHostname(position, end);
            position = hostEnd;
        }
        if (At(position, end, ':'))
        {
            position++;
            // Digits after ':' may be absent, as in "host:", and only need to fit an int; the port
            // value is not stored.
            var portEnd = ScanChars(position, end, Digit, false);
            if (portEnd > position)
            {
                if (!int.TryParse(input.Substring(position, portEnd - position), NumberStyles.None,
                        CultureInfo.InvariantCulture, out _))
                    Fail("Malformed port number");
                position = portEnd;
            }
        }
        // Anything left after host and port, as in "host:80x", fails here.
        if (position < end) Fail("Expected port number");
        return position;
    }

    private int ParseIPv4Address(int start, int end)
    {
        int position;
        // A malformed dotted quad is not an error here: -1 hands the text to ParseHostname, which
        // refuses "1.2.3" because its last label starts with a digit.
        try { position = ScanIPv4Address(start, end); }
        catch (SyntaxException) { return -1; }
        if (position > start && position < end && input[position] != ':') position = -1;
        if (position > start) host = input.Substring(start, position - start);
        return position;
    }

    private int ScanIPv4Address(int start, int end)
    {
        var position = start;
        // limit ends the run of digits and dots, and the four parts must fill it exactly.
        var limit = ScanChars(start, end, "0123456789.", false);
        if (limit <= position) return -1;
        for (var part = 0; part < 4; part++)
        {
            int next;
            if (part > 0)
            {
                // Exactly one '.' is taken between parts.
                next = ScanChars(position, Math.Min(position + 1, limit), ".", false);
                if (next <= position) break;
                position = next;
            }
            next = ScanByte(position, limit);
            if (next <= position) break;
            position = next;
            if (part == 3)
            {
                // A fourth part that stops before limit, as in "1.2.3.4.5", is malformed.
                if (next < limit) break;
                return next;
            }
        }
        Fail("Malformed IPv4 address");
        return -1;
    }

    /// <summary>
    /// Returns the end of the digit run when it reads as 0 to 255, and start when there are no
    /// digits or the number is larger, so "256" and "" both make no progress. Leading zeros pass:
    /// "010" reads as 10.
    /// </summary>
    private int ScanByte(int start, int end)
    {
        var digitsEnd = ScanChars(start, end, Digit, false);
        if (digitsEnd <= start) return digitsEnd;
        if (!int.TryParse(input.Substring(start, digitsEnd - start), NumberStyles.None,
                CultureInfo.InvariantCulture, out var value) || value > 255)
            return start;
        return digitsEnd;
    }

    /// <summary>
    /// Labels begin with a letter or digit, may hold hyphens but not end with one, and are joined
    /// by single dots; a trailing dot is allowed.
    /// </summary>
    private int ParseHostname(int start, int end)
    {
        var position = start;
        var lastLabel = -1;
        do
        {
            var next = ScanChars(position, end, AlphaNum, false);
            if (next <= position) break;
            // Remembers where the latest label began, for the top-label rule below.
            lastLabel = position;
            position = next;
            next = ScanChars(position, end, AlphaNum + "-", false);
            if (next > position)
            {
                // "ab-.com" ends its first label with '-' and is refused.
                if (input[next - 1] == '-') Fail("Illegal character in hostname");
                position = next;
            }
            // At most one dot is taken, so in "a..b" the next label comes up empty, the loop stops
            // and the check below fails at the second dot.
            next = ScanChars(position, Math.Min(position + 1, end), ".", false);
            if (next <= position) break;
            position = next;
        } while (position < end);
        if (position < end && !At(position, end, ':')) Fail("Illegal character in hostname");
        if (lastLabel < 0) Fail("Expected hostname");
        if (lastLabel > start && !In(input[lastLabel], Alpha)) Fail("Illegal character in hostname");
        host = input.Substring(start, position - start);
        return position;
    }

    private void ValidateIPv6(int start, int end)
    {
        // Works on the text between the brackets; a zone such as "%eth0" is refused.
        var address = input.Substring(start, end - start);
        if (address.Contains("%")) Fail("Malformed IPv6 address");
        var compressions = 0;
        // Counts "::" occurrences; more than one, or any ":::", is malformed.
        for (var index = address.IndexOf("::", StringComparison.Ordinal);
             index >= 0;
             index = address.IndexOf("::", index + 1, StringComparison.Ordinal))
            compressions++;
        if (compressions > 1 || address.Contains(":::")) Fail("Malformed IPv6 address");
        // Splitting on ':' leaves empty groups around a "::", which are skipped.
        var groups = address.Split(':');
        var words = 0;
        for (var index = 0; index < groups.Length; index++)
        {
            var group = groups[index];
            if (group == "") continue;
            // Only the last group may be a dotted IPv4 address, counted as two 16-bit words.
            if (index == groups.Length - 1 && group.Contains("."))
            {
                var octets = group.Split('.');
                if (octets.Length != 4 || Array.Exists(octets, octet =>
                        octet.Length == 0 || octet.Length > 3
                        || !int.TryParse(octet, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                        || value > 255))
                    Fail("Malformed IPv4 address");
                words += 2;
            }
            else
            {
                // Every other group is one to four hex digits, one word each.
                if (group.Length > 4 || !Array.TrueForAll(group.ToCharArray(), Uri.IsHexDigit))
                    Fail("Malformed IPv6 address");
                words++;
            }
        }
        if (words > 8 || (compressions == 0 && words != 8)) Fail("Malformed IPv6 address");
    }

    /// <summary>
    /// The only exception Fail throws; NormalizeServerUrl turns it into ArgumentException.
    /// </summary>
    public sealed class SyntaxException : Exception
    {
        public SyntaxException(string message) : base(message) { }
    }
}

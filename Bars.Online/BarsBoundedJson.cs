/*
 * Parses a JSON response text into a BarsJsonValue tree by recursive descent. An integer cursor is
 * passed by reference through every reader, so each one moves it past what it consumed and leaves
 * it on the next unread character. Parse is the single entry: it checks the size of the whole
 * text, reads one value, and then allows nothing but whitespace. ReadValue dispatches on the first
 * character and carries a depth count that the object and array readers raise for each child.
 * Nesting, string length and item counts are all capped by one BarsJsonLimits, and every refusal
 * is a BarsJsonException. Quote goes the other way for strings, and its output reads back through
 * ReadString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Online {

// How much text and nesting the decoder will take. A diagnostic body is small;
// these bound the cost of a response that tries to be pathological.
public sealed class BarsJsonLimits {
    /// <summary>
    /// Counted in UTF-16 characters of the whole text, and checked once before any parsing starts.
    /// </summary>
    public int maxCharacters = 2 * 1024 * 1024;
    /// <summary>
    /// Parse gives the top value depth 1 and each child one more, so a scalar inside the 64th
    /// nested container sits at depth 65 and is refused.
    /// </summary>
    public int maxDepth = 64;
    /// <summary>
    /// Applies to the decoded length, to member names as well as values, so an escape such as \n
    /// counts as one character, not two.
    /// </summary>
    public int maxStringLength = 256 * 1024;
    /// <summary>
    /// Applies to each object or array on its own; the check follows each insert, so 20000 items
    /// pass and the 20001st is refused.
    /// </summary>
    public int maxContainerItems = 20000;
}

// A bounded JSON reader: an explicit cursor over the characters, hand-written,
// fail-fast, and no dependency on a JSON library. Duplicate object keys are
// refused rather than guessed at.
public static class BarsBoundedJson {
    /// <summary>
    /// An empty string passes the size check and then fails in ReadValue as ended early; oversize
    /// text gets its own code, response_too_large, while every other refusal here uses
    /// invalid_response.
    /// </summary>
    public static BarsJsonValue Parse(string text, BarsJsonLimits limits) {
        if (text == null) { throw Refuse("The document is empty."); }
        if (text.Length > limits.maxCharacters) {
            throw new BarsJsonException("response_too_large", "The document is larger than its limit.");
        }
        var position = 0;
        SkipSpace(text, ref position);
        var value = ReadValue(text, ref position, limits, 1);
        SkipSpace(text, ref position);
        // Without this check a text such as {} {} or 1 2 would return its first value and drop the
        // rest.
        if (position != text.Length) { throw Refuse("Unexpected text after the document."); }
        return value;
    }

    static BarsJsonException Refuse(string message) { return new BarsJsonException("invalid_response", message); }

    /// <summary>
    /// Skips only the four JSON whitespace characters; any other space character is left for
    /// ReadValue to refuse.
    /// </summary>
    static void SkipSpace(string s, ref int p) {
        while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\n' || s[p] == '\r')) { p++; }
    }

    /// <summary>
    /// Numbers are kept as their literal text; BarsJsonValue converts them only when a caller asks
    /// for an int, long or double.
    /// </summary>
    static BarsJsonValue ReadValue(string s, ref int p, BarsJsonLimits limits, int depth) {
        if (depth > limits.maxDepth) { throw Refuse("The document nests too deeply."); }
        if (p >= s.Length) { throw Refuse("The document ended early."); }
        var c = s[p];
        if (c == '{') { return ReadObject(s, ref p, limits, depth); }
        if (c == '[') { return ReadArray(s, ref p, limits, depth); }
        if (c == '"') { return BarsJsonValue.Str(ReadString(s, ref p, limits)); }
        if (c == 't') { Expect(s, ref p, "true"); return BarsJsonValue.Bool(true); }
        if (c == 'f') { Expect(s, ref p, "false"); return BarsJsonValue.Bool(false); }
        if (c == 'n') { Expect(s, ref p, "null"); return BarsJsonValue.Null; }
        if (c == '-' || (c >= '0' && c <= '9')) { return BarsJsonValue.Number(ReadNumber(s, ref p)); }
        throw Refuse("Unexpected character in the document.");
    }

    /// <summary>
    /// Checks only the letters of the word; a following character, such as the x in truex, is left
    /// for the caller or Parse to refuse.
    /// </summary>
    static void Expect(string s, ref int p, string word) {
        if (string.CompareOrdinal(s, p, word, 0, word.Length) != 0) { throw Refuse("Unexpected word in the document."); }
        p += word.Length;
    }

    static BarsJsonValue ReadObject(string s, ref int p, BarsJsonLimits limits, int depth) {
        p++;
        var members = new List<KeyValuePair<string, BarsJsonValue>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        SkipSpace(s, ref p);
        if (p < s.Length && s[p] == '}') { p++; return BarsJsonValue.Obj(members); }
        while (true) {
            SkipSpace(s, ref p);
            // After a comma this also refuses a trailing comma, because the next character is then
            // the closing brace, not a quote.
            if (p >= s.Length || s[p] != '"') { throw Refuse("An object member needs a quoted name."); }
            var key = ReadString(s, ref p, limits);
            if (!seen.Add(key)) { throw Refuse("An object repeats a member name."); }
            SkipSpace(s, ref p);
            if (p >= s.Length || s[p] != ':') { throw Refuse("An object member needs a colon."); }
            p++;
            SkipSpace(s, ref p);
            members.Add(new KeyValuePair<string, BarsJsonValue>(key, ReadValue(s, ref p, limits, depth + 1)));
            if (members.Count > limits.maxContainerItems) { throw Refuse("An object has too many members."); }
            SkipSpace(s, ref p);
            if (p < s.Length && s[p] == ',') { p++; continue; }
            break;
        }
        if (p < s.Length && s[p] == '}') { p++; return BarsJsonValue.Obj(members); }
        throw Refuse("An object is not closed.");
    }

    /// <summary>
    /// Entered on the opening bracket; a trailing comma as in [1,] reaches ReadValue on the closing
    /// bracket and is refused as an unexpected character.
    /// </summary>
    static BarsJsonValue ReadArray(string s, ref int p, BarsJsonLimits limits, int depth) {
        p++;
        var items = new List<BarsJsonValue>();
        SkipSpace(s, ref p);
        if (p < s.Length && s[p] == ']') { p++; return BarsJsonValue.Arr(items); }
        while (true) {
            SkipSpace(s, ref p);
            items.Add(ReadValue(s, ref p, limits, depth + 1));
            if (items.Count > limits.maxContainerItems) { throw Refuse("An array has too many items."); }
            SkipSpace(s, ref p);
            if (p < s.Length && s[p] == ',') { p++; continue; }
            break;
        }
        if (p < s.Length && s[p] == ']') { p++; return BarsJsonValue.Arr(items); }
        throw Refuse("An array is not closed.");
    }

    /// <summary>
    /// Entered on the opening quote; it returns with the cursor just past the closing quote.
    /// </summary>
    static string ReadString(string s, ref int p, BarsJsonLimits limits) {
        p++;
        var builder = new System.Text.StringBuilder();
        do {
            if (p >= s.Length) { throw Refuse("A string is not closed."); }
            var c = s[p++];
            if (c == '"') { return builder.ToString(); }
            if (c < 0x20) { throw Refuse("A string contains an unescaped control character."); }
            if (c == '\\') {
                if (p >= s.Length) { throw Refuse("A string ends inside an escape."); }
                var escape = s[p++];
                switch (escape) {
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    case '/': builder.Append('/'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'u': {
                        int value;
                        if (p + 4 > s.Length || !int.TryParse(s.Substring(p, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)
                            || s.Substring(p, 4).Contains("+") || s.Substring(p, 4).Contains("-")) {
                            throw Refuse("A string contains a bad unicode escape.");
                        }
                        builder.Append((char)value);
                        p += 4;
                        break;
                    }
                    default: throw Refuse("A string contains an unknown escape.");
                }
                continue;
            }
            builder.Append(c);
        } while (builder.Length <= limits.maxStringLength);
        throw Refuse("A string is longer than its limit.");
    }

    /// <summary>
    /// Follows the JSON number grammar: an optional minus, then either a single 0 or a run starting
    /// 1 to 9, then an optional fraction and an optional exponent. It returns the literal slice
    /// unchanged.
    /// </summary>
    static string ReadNumber(string s, ref int p) {
        var start = p;
        if (s[p] == '-') { p++; }
        if (p >= s.Length) { throw Refuse("A number ended early."); }
        // A lone 0 consumes only itself, so the final digit check can refuse text such as 012.
        if (s[p] == '0') { p++; }
        else if (s[p] >= '1' && s[p] <= '9') { while (p < s.Length && s[p] >= '0' && s[p] <= '9') { p++; } }
        else { throw Refuse("A number needs a digit."); }
        if (p < s.Length && s[p] == '.') {
            p++;
            var mark = p;
            while (p < s.Length && s[p] >= '0' && s[p] <= '9') { p++; }
            if (p == mark) { throw Refuse("A fraction needs a digit."); }
        }
        if (p < s.Length && (s[p] == 'e' || s[p] == 'E')) {
            p++;
            if (p < s.Length && (s[p] == '+' || s[p] == '-')) { p++; }
            var mark = p;
            while (p < s.Length && s[p] >= '0' && s[p] <= '9') { p++; }
            if (p == mark) { throw Refuse("An exponent needs a digit."); }
        }
        // Trace of -012: the minus and the 0 are consumed, there is no fraction or exponent, and
        // the cursor rests on 1, so it is refused here.
        if (p < s.Length && s[p] >= '0' && s[p] <= '9') { throw Refuse("A number has a leading zero."); }
        return s.Substring(start, p - start);
    }

    // Encodes a string as a JSON string literal.
    public static string Quote(string value) {
        // Escapes only the quote, the backslash and control characters below 0x20. Slash and
        // non-ASCII characters are written as they are, and ReadString accepts every form written
        // here.
        var builder = new System.Text.StringBuilder(value.Length + 2);
        builder.Append('"');
        foreach (var c in value) {
            switch (c) {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (c < 0x20) { builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
                    else { builder.Append(c); }
                    break;
            }
        }
        builder.Append('"');
        return builder.ToString();
    }
}
}

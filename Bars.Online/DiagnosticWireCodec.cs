/*
 * Holds the parsed form of a JSON response and the typed readers that turn it into client values.
 * Each BarsJsonValue records its kind and fills only the field that kind uses: a flag, text for
 * strings and number literals, an item list, or an ordered member list. Required readers such as
 * Get, String and Int throw a BarsJsonException with code invalid_response that names the missing
 * or mistyped member. The Opt readers return a fallback both when a member is absent and when it
 * has the wrong kind. Numbers stay literal text until AsLong, AsInt or AsDouble parses them, and
 * those return null for a literal the asked type cannot hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Online {

/// <summary>
/// The code separates size refusals (response_too_large) from every other decode or read failure
/// (invalid_response); the message is meant for people.
/// </summary>
public sealed class BarsJsonException : Exception {
    public readonly string code;
    public BarsJsonException(string code, string message) : base(message) { this.code = code; }
}

// A parsed JSON value.
public sealed class BarsJsonValue {
    /// <summary>
    /// The kind decides which of the following fields is meaningful; the others keep their
    /// defaults.
    /// </summary>
    public readonly BarsJsonKind kind;
    readonly bool boolean;
    readonly string text;
    readonly List<BarsJsonValue> items;
    readonly List<KeyValuePair<string, BarsJsonValue>> members;

    /// <summary>
    /// Private, so values are made only through the factories below, which the parser calls.
    /// </summary>
    BarsJsonValue(BarsJsonKind kind, bool boolean = false, string text = null,
                  List<BarsJsonValue> items = null,
                  List<KeyValuePair<string, BarsJsonValue>> members = null) {
        this.kind = kind;
        this.boolean = boolean;
        this.text = text;
        this.items = items;
        this.members = members;
    }

    internal static BarsJsonValue Bool(bool value) { return new BarsJsonValue(BarsJsonKind.Boolean, value); }
    /// <summary>
    /// The literal is kept verbatim, so -0, 1.50 and 15e-1 stay distinct texts even though some of
    /// them convert to equal values.
    /// </summary>
    internal static BarsJsonValue Number(string literal) { return new BarsJsonValue(BarsJsonKind.Number, text: literal); }
    internal static BarsJsonValue Str(string value) { return new BarsJsonValue(BarsJsonKind.String, text: value); }
    internal static BarsJsonValue Arr(List<BarsJsonValue> items) { return new BarsJsonValue(BarsJsonKind.Array, items: items); }
    internal static BarsJsonValue Obj(List<KeyValuePair<string, BarsJsonValue>> members) {
        return new BarsJsonValue(BarsJsonKind.Object, members: members);
    }
    /// <summary>
    /// One shared instance stands for every JSON null.
    /// </summary>
    internal static readonly BarsJsonValue Null = new BarsJsonValue(BarsJsonKind.Null);

    /// <summary>
    /// Scalars report 0 rather than throwing.
    /// </summary>
    public int Count { get { return kind == BarsJsonKind.Array ? items.Count : kind == BarsJsonKind.Object ? members.Count : 0; } }

    public BarsJsonValue this[int index] {
        get {
            if (kind != BarsJsonKind.Array || index < 0 || index >= items.Count) {
                throw Missing("item " + index);
            }
            return items[index];
        }
    }

    public IEnumerable<BarsJsonValue> Items {
        get {
            if (kind != BarsJsonKind.Array) { throw Missing("an array"); }
            return items;
        }
    }

    // Member names, without materializing the values.
    public IEnumerable<string> Keys {
        // Because this is an iterator, the kind check runs when enumeration starts, not when the
        // property is read.
        get {
            if (kind != BarsJsonKind.Object) { throw Missing("an object"); }
            foreach (var member in members) { yield return member.Key; }
        }
    }

    public bool IsNull { get { return kind == BarsJsonKind.Null; } }

    // The literal text of a number, or null when the value is not one.
    public string NumberText { get { return kind == BarsJsonKind.Number ? text : null; } }

    public bool? AsBoolean() { return kind == BarsJsonKind.Boolean ? (bool?)boolean : null; }

    /// <summary>
    /// A linear scan in document order. The parser refuses repeated names, so the first match is
    /// the only one; names compare ordinally and case matters.
    /// </summary>
    public bool TryGet(string key, out BarsJsonValue value) {
        value = null;
        if (kind != BarsJsonKind.Object) { return false; }
        foreach (var member in members) {
            if (member.Key == key) { value = member.Value; return true; }
        }
        return false;
    }

    static BarsJsonException Missing(string what) {
        return new BarsJsonException("invalid_response", "The server response is missing " + what + ".");
    }

    /// <summary>
    /// Only absence throws here. A member present as JSON null comes back as the Null value, and
    /// the typed readers below then throw for the wrong kind.
    /// </summary>
    public BarsJsonValue Get(string key) {
        BarsJsonValue value;
        if (!TryGet(key, out value)) { throw Missing("\"" + key + "\""); }
        return value;
    }

    public BarsJsonValue Object(string key) {
        var value = Get(key);
        if (value.kind != BarsJsonKind.Object) { throw Missing("object \"" + key + "\""); }
        return value;
    }

    public BarsJsonValue Array(string key) {
        var value = Get(key);
        if (value.kind != BarsJsonKind.Array) { throw Missing("array \"" + key + "\""); }
        return value;
    }

    public string String(string key) {
        var value = Get(key);
        if (value.kind != BarsJsonKind.String) { throw Missing("text \"" + key + "\""); }
        return value.text;
    }

    public bool Boolean(string key) {
        var value = Get(key);
        if (value.kind != BarsJsonKind.Boolean) { throw Missing("true or false \"" + key + "\""); }
        return value.boolean;
    }

    /// <summary>
    /// A member such as 2.0 or 1e3 is refused here, because AsInt accepts only plain digits.
    /// </summary>
    public int Int(string key) {
        var value = Get(key).AsInt();
        if (value == null) { throw Missing("whole number \"" + key + "\""); }
        return value.Value;
    }

    public long Long(string key) {
        var value = Get(key).AsLong();
        if (value == null) { throw Missing("whole number \"" + key + "\""); }
        return value.Value;
    }

    public string AsString() {
        if (kind != BarsJsonKind.String) { throw Missing("text"); }
        return text;
    }

    // Optional reads that default instead of throwing, for optional members.
    public string OptString(string key, string fallback = "") {
        // A member of the wrong kind, for example a number where text is expected, yields the
        // fallback rather than an error.
        BarsJsonValue value;
        return TryGet(key, out value) && value.kind == BarsJsonKind.String ? value.text : fallback;
    }

    public bool OptBoolean(string key, bool fallback = false) {
        BarsJsonValue value;
        return TryGet(key, out value) && value.kind == BarsJsonKind.Boolean ? value.boolean : fallback;
    }

    public int OptInt(string key, int fallback = 0) {
        BarsJsonValue value;
        // A fraction, an exponent or a value outside the int range also falls back; 3000000000,
        // for example, gives the fallback.
        return TryGet(key, out value) ? value.AsInt().GetValueOrDefault(fallback) : fallback;
    }

    public long OptLong(string key, long fallback = 0) {
        BarsJsonValue value;
        return TryGet(key, out value) ? value.AsLong().GetValueOrDefault(fallback) : fallback;
    }

    public double Double(string key) {
        var value = Get(key).AsDouble();
        if (value == null) { throw Missing("number \"" + key + "\""); }
        return value.Value;
    }

    public double OptDouble(string key, double fallback = 0.0d) {
        BarsJsonValue value;
        return TryGet(key, out value) ? value.AsDouble().GetValueOrDefault(fallback) : fallback;
    }

    public BarsJsonValue OptObject(string key) {
        BarsJsonValue value;
        return TryGet(key, out value) && value.kind == BarsJsonKind.Object ? value : null;
    }

    public BarsJsonValue OptArray(string key) {
        BarsJsonValue value;
        return TryGet(key, out value) && value.kind == BarsJsonKind.Array ? value : null;
    }

    /// <summary>
    /// Treats an absent member the same as an explicit null; any other kind returns false.
    /// </summary>
    public bool IsNullMember(string key) {
        BarsJsonValue value;
        return !TryGet(key, out value) || value.kind == BarsJsonKind.Null;
    }

    // A whole number, within the integer range, or null when the member is not
    // one. "1e9", fractions and overflow are rejected rather than rounded.
    public int? AsInt() {
        // Goes through AsLong and then narrows: 3000000000 parses as a long but exceeds
        // int.MaxValue, so the result is null.
        var number = AsLong();
        return number != null && number.Value >= int.MinValue && number.Value <= int.MaxValue
            ? (int?)number.Value : null;
    }

    // A whole number, within the 64-bit range, or null.
    public long? AsLong() {
        if (kind != BarsJsonKind.Number) { return null; }
        // Only ASCII digits and a leading minus: long.TryParse would otherwise
        // accept digits the JSON grammar does not.
        for (var k = 0; k < text.Length; k++) {
            // Trace: 1e9 fails on the e and 1.0 on the dot, both before parsing starts; -5 passes,
            // since its minus is at index 0.
            if ((text[k] < '0' || text[k] > '9') && !(k == 0 && text[k] == '-')) { return null; }
        }
        long value;
        // Digits past the 64-bit range, such as 9223372036854775808, make TryParse fail and give
        // null.
        return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value) ? (long?)value : null;
    }

    /// <summary>
    /// Accepts fractions and exponents; a literal too large for a finite double, such as 1e400,
    /// gives null.
    /// </summary>
    public double? AsDouble() {
        double value;
        return kind == BarsJsonKind.Number
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && !double.IsInfinity(value) && !double.IsNaN(value)
            ? (double?)value : null;
    }
}
}

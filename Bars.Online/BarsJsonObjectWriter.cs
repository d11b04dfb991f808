using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Online {

// Builds a request body, plus the diagnostic command's own payload member, with
// fixed keys. Inserting a key twice is a programming error: the client writes
// every payload it sends and never forwards one, so a repeat is refused rather
// than resolved.
public sealed class BarsJsonObjectWriter {
    readonly System.Text.StringBuilder builder = new System.Text.StringBuilder("{");
    readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

    BarsJsonObjectWriter Name(string name) {
        if (!names.Add(name)) { throw new ArgumentException("A request member is repeated: " + name); }
        // The builder holds only "{" until the first member, so a length above 1 means a comma is
        // needed.
        if (builder.Length > 1) { builder.Append(','); }
        builder.Append(BarsBoundedJson.Quote(name)).Append(':');
        return this;
    }

    public BarsJsonObjectWriter Add(string name, string value) { Name(name).builder.Append(BarsBoundedJson.Quote(value)); return this; }
    public BarsJsonObjectWriter Add(string name, int value) { Name(name).builder.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }
    public BarsJsonObjectWriter Add(string name, bool value) { Name(name).builder.Append(value ? "true" : "false"); return this; }
    public BarsJsonObjectWriter Add(string name, double value) {
        // Checked before Name, so a refused value does not reserve the name.
        if (double.IsNaN(value) || double.IsInfinity(value)) { throw new ArgumentException("JSON numbers must be finite."); }
        // "R" round-trips the double; 1e20 is written as 1E+20, which is valid JSON.
        Name(name).builder.Append(value.ToString("R", CultureInfo.InvariantCulture));
        return this;
    }

    public BarsJsonObjectWriter AddStrings(string name, IEnumerable<string> values) {
        Name(name).builder.Append('[');
        var first = true;
        foreach (var value in values) {
            if (!first) { builder.Append(','); }
            builder.Append(BarsBoundedJson.Quote(value));
            first = false;
        }
        builder.Append(']');
        return this;
    }

    public BarsJsonObjectWriter AddObject(string name, BarsJsonObjectWriter value) {
        // Copies the nested writer as it is now; members added to it later are not included.
        Name(name).builder.Append(value.ToString());
        return this;
    }

    // A member already serialized. The client uses this only to re-emit a payload
    // it decoded itself, so the JSON is the command's, not caller input.
    public BarsJsonObjectWriter AddRaw(string name, string json) {
        // Parsed before Name, so a refused member leaves neither name nor text behind; accepted
        // text is appended as given, whitespace included.
        if (string.IsNullOrEmpty(json) || BarsBoundedJson.Parse(json, new BarsJsonLimits()).kind != BarsJsonKind.Object) {
            throw new ArgumentException("A raw request member must be a JSON object: " + name);
        }
        Name(name).builder.Append(json);
        return this;
    }

    /// <summary>
    /// Closes a copy, so ToString may be called more than once and members may still be added
    /// afterwards.
    /// </summary>
    public override string ToString() { return builder.ToString() + "}"; }
}
}

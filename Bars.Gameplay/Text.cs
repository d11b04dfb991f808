using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Bars.Gameplay {
    // The text engine: a string table of rules and phrases by key, per language, and a template
    // renderer that knows a language's features.

    [Serializable]
    public sealed class StringTableEntry {
        public string key = "";
        public string text = "";
        public string agreement = "";  // "" or a class this language's renderer reads
    }

    // A language's phrases as one unit of data: what the loader moves around and the editor shows.
    [Serializable]
    public sealed class StringTableDocument {
        public int schemaVersion = 1;
        public string language = "";  // one of StringTable.Languages
        public StringTableEntry[] entries = new StringTableEntry[0];

        // The shape the editor refuses a save on and the loader refuses to load on: the version it
        // makes, the three languages, dotted lower-case keys, no repeated key, a text in every
        // entry, and an agreement class the language's own renderer reads.
        public void Validate() {
            if (schemaVersion != 1) {
                throw new InvalidOperationException(
                    "String table schema " + schemaVersion + " is not " + 1 + ".");
            }
            if (Array.IndexOf(StringTable.Languages, language) < 0) {
                throw new InvalidOperationException("String table language '" + language +
                    "' is not one of " + string.Join(", ", StringTable.Languages) + ".");
            }
            if (entries == null) {
                throw new InvalidOperationException("String table " + language + " has no entries array.");
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var classes = StringTable.Classes(language);
            foreach (var entry in entries) {
                // IsKey would throw on a null key, so the null and empty checks must come before
                // it.
                if (entry == null || string.IsNullOrEmpty(entry.key) || !StringTable.IsKey(entry.key)) {
                    throw new InvalidOperationException("String table " + language +
                        " has an entry whose key '" + (entry != null ? entry.key : null) +
                        "' is not dotted lower-case words.");
                }
                if (!seen.Add(entry.key)) {
                    throw new InvalidOperationException("String table " + language +
                        " repeats the key " + entry.key + ".");
                }
                if (entry.text == null || entry.text.Length == 0) {
                    throw new InvalidOperationException("String table " + language +
                        " has no text for " + entry.key + ".");
                }
                if (!string.IsNullOrEmpty(entry.agreement) && Array.IndexOf(classes, entry.agreement) < 0) {
                    throw new InvalidOperationException("String table " + language + " gives " + entry.key +
                        " the agreement class '" + entry.agreement + "', not one of " +
                        string.Join("/", classes) + ".");
                }
            }
        }
    }

    // Lookup plus a template renderer with the handful of linguistic features the content needs:
    // pluralisation by cardinal category, gendered articles, and agreement driven by an argument's
    // grammatical class. A missing key renders as itself and is recorded, never thrown.
    public sealed class StringTable {
        public const string MarkerOpen = "⟦";
        public const string MarkerClose = "⟧";

        // The languages a table can be in: English first (the fallback), then what ships.
        public static readonly string[] Languages = { "en", "es", "xx" };

        // The grammatical classes a language's own renderer reads, so a third language with other
        // arms is a new branch rather than a new class here.
        public static string[] Classes(string language) {
            // Every language other than "es" gets the English classes, including "xx".
            return language == "es" ? new[] { "m", "f" } : new[] { "a", "an" };
        }

        // Keys are dotted, lower-case, digits and hyphens between words: "combat.calm.advance".
        public static bool IsKey(string key) {
            // A key needs at least one dot, so a single word is never a key; an empty part from a
            // leading, trailing or doubled dot also fails.
            if (key.IndexOf('.') < 0) return false;
            foreach (var part in key.Split('.')) {
                if (part.Length == 0) return false;
                foreach (var c in part) {
                    // Upper-case, underscores and non-ASCII letters fail here.
                    if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-') return false;
                }
            }
            return true;
        }

        private readonly Dictionary<string, StringTableEntry> byKey =
            new Dictionary<string, StringTableEntry>(StringComparer.Ordinal);

        // Keys looked up but absent from the table, and placeholders used with no value or of an
        // unknown class: recorded rather than thrown, so a run narrates its own gaps.
        public List<string> Missed { get; } = new List<string>();

        public string Language { get; }
        public int Count { get { return byKey.Count; } }

        private StringTable(string language) {
            Language = language;
        }

        // Loading is the one place the shape is checked: a document that does not validate never
        // becomes a table, so a table in memory is always a whole one.
        public static StringTable From(StringTableDocument document) {
            // Validate throws on a bad document, so From never returns a partial table; a null
            // document throws before this.
            document.Validate();
            var table = new StringTable(document.language);
            // Validate has already refused repeated keys, so no entry is overwritten here.
            foreach (var entry in document.entries) table.byKey[entry.key] = entry;
            return table;
        }

        public bool Has(string key) { return byKey.ContainsKey(key); }
        public IEnumerable<string> Keys { get { return byKey.Keys; } }

        // The entry's text exactly as authored, for the editor; null for an absent key.
        public string Text(string key) {
            StringTableEntry entry;
            return byKey.TryGetValue(key, out entry) ? entry.text : null;
        }

        // An entry's grammatical class, "" when it has none; for the editor.
        public string Agreement(string key) {
            StringTableEntry entry;
            return byKey.TryGetValue(key, out entry) ? (entry.agreement ?? "") : "";
        }

        public string Render(string key, IReadOnlyDictionary<string, object> args = null) {
            StringTableEntry entry;
            if (!byKey.TryGetValue(key, out entry)) {
                // Missed grows with every lookup and is never cleared by this class, so a key
                // missed twice appears twice.
                Missed.Add(key);
                return key;
            }
            return Format(entry.text, args);
        }

        // Substitutes the template's blocks; "{{" and "}}" stand for single braces.
        public string Format(string template, IReadOnlyDictionary<string, object> args = null) {
            var result = new StringBuilder(template.Length + 16);
            int i = 0, n = template.Length;
            while (i < n) {
                char c = template[i];
                if (c == '{') {
                    if (i + 1 < n && template[i + 1] == '{') { result.Append('{'); i += 2; continue; }
                    // The first "}" closes the block, so a block cannot contain "}" and "}}"
                    // inside a block is not an escape.
                    int close = template.IndexOf('}', i + 1);
                    // An unclosed "{" copies the rest of the template verbatim and stops, so text
                    // after it is not rendered and its "}}" pairs stay doubled.
                    if (close < 0) { Missed.Add(template + ":unclosed"); result.Append(template, i, n - i); break; }
                    result.Append(Block(template.Substring(i + 1, close - i - 1), template, args));
                    i = close + 1;
                    continue;
                }
                if (c == '}' && i + 1 < n && template[i + 1] == '}') { result.Append('}'); i += 2; continue; }
                result.Append(c);
                i++;
            }
            return result.ToString();
        }

        private string Block(string block, string template, IReadOnlyDictionary<string, object> args) {
            // Only the name is trimmed; the forms keep their spaces, so "{n| one | many}" renders
            // with them.
            var parts = block.Split('|');
            var name = parts[0].Trim();
            var placeholder = "{" + block + "}";
            object value;
            string named = null;
            if (name.StartsWith("@", StringComparison.Ordinal)) {
                // The name is itself a key of this table, looked up here.
                named = name.Substring(1);
                value = null;
            } else if (args == null || !args.TryGetValue(name, out value)) {
                Missed.Add(template + ":" + placeholder);
                return placeholder;
            }
            // A string value beginning "@" names a key of this table the same way.
            var text = value as string;
            if (text != null && text.StartsWith("@", StringComparison.Ordinal)) named = text.Substring(1);
            // A named key absent from the table renders as the bare key without its "@" and is
            // recorded under that key alone, like a missing key in Render.
            if (named != null && !byKey.ContainsKey(named)) { Missed.Add(named); return named; }

            if (parts.Length == 1) {
                if (named != null) return byKey[named].text;
                if (IsNumber(value)) return Number(value, Language);
                // A null argument renders as the placeholder itself; it is not recorded, unlike an
                // absent argument.
                return value?.ToString() ?? placeholder;
            }
            // Two parts, or four and more, are recorded and left as the placeholder rather than
            // guessed at.
            if (parts.Length != 3) {
                Missed.Add(template + ":" + placeholder);
                return placeholder;
            }

            // `{key|singular|plural}` differs by cardinality; `{key|m|f}` declares an argument's class and
            // renders the form in that class ("el island" vs "la island", "a state" vs "an hour").
            if (named == null && IsNumber(value)) {
                var text2 = Number(value, Language);
                // One within 1e-9 takes the singular and every other value the plural, so 0 and
                // 1.5 read as plural; "#" in the chosen form becomes the number written this
                // language's way, e.g. 1234 in Spanish gives "1.234".
                return (Math.Abs(Convert.ToDouble(value, CultureInfo.InvariantCulture) - 1.0) < 1e-9
                        ? parts[1] : parts[2]).Replace("#", text2);
            }
            var given = named != null ? (byKey[named].agreement ?? "") : (value as string ?? "");
            var classes = Classes(Language);
            if (given != "" && Array.IndexOf(classes, given) < 0) {
                Missed.Add(template + ":" + placeholder);
                return placeholder;
            }
            // Only the first class of the language picks the first form, so "" and the second
            // class both pick the second: in English an empty class reads as "an", in Spanish as
            // "f".
            return given == classes[0] ? parts[1] : parts[2];
        }

        private static bool IsNumber(object value) {
            return value is int || value is long || value is short || value is byte || value is float ||
                   value is double || value is decimal;
        }

        // The same number written the way this language writes it: a comma between thousands and a
        // point before the fraction in English, the two swapped in Spanish.
        public static string Number(object value, string language) {
            string text;
            if (value is int || value is long || value is short || value is byte) {
                text = Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString("#,##0", CultureInfo.InvariantCulture);
            } else {
                // Floats and doubles go through decimal, so the fraction is rounded to two places:
                // 1234.567 becomes "1,234.57". A double outside decimal's range throws here.
                text = Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("#,##0.##", CultureInfo.InvariantCulture);
            }
            if (language != "es") return text;
            var spanish = new StringBuilder(text.Length);
            // Swapping each character rather than using a Spanish culture keeps the output
            // identical on every platform: "1,234.5" becomes "1.234,5".
            foreach (var c in text) spanish.Append(c == '.' ? ',' : c == ',' ? '.' : c);
            return spanish.ToString();
        }
    }

    // The game's one route into words: a code site names a key and says what English reads there;
    // the installed table's words are spoken instead. With no table installed the routes answer as
    // if the language were English, whose words are those same English sentences, so the renderer
    // has one path.
    public static class BarsText {
        /// <summary>
        /// A table with no entries used only for Format, so English templates get the same
        /// placeholder, plural and number handling as installed tables; Missed on it grows across
        /// calls.
        /// </summary>
        private static readonly StringTable NoTable = StringTable.From(new StringTableDocument {
            schemaVersion = 1,
            language = "en",
            entries = new StringTableEntry[0]
        });

        public static StringTable Table { get; private set; }
        public static string Language { get { return Table != null ? Table.Language : "en"; } }

        public static void Use(StringTableDocument document) {
            // A document that fails validation throws before the assignment, so the previously
            // installed table stays in use.
            Table = document == null ? null : StringTable.From(document);
        }

        public static void Clear() {
            Table = null;
        }

        public static string T(string key, string english) {
            // Without args, the English text is returned as written and not formatted, so any "{{"
            // in it stays doubled; with a table, the entry still goes through Format.
            return Table != null ? Table.Render(key) : english;
        }

        public static string T(string key, string english, IReadOnlyDictionary<string, object> args) {
            return Table != null ? Table.Render(key, args) : NoTable.Format(english, args);
        }
    }
}

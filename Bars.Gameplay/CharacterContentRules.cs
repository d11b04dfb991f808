/*
 * Checks one line of character back-story prose against a fixed series of content clauses and
 * reports the first clause it fails. SentenceRefusal runs the cheap character checks first, then
 * the record-marker scan, then the three word-list regexes, then the sentence-shape test and last
 * the forbidden-name lookup. The order of these if statements decides which clause id a sentence
 * with several problems gets. The word lists are compiled once into static regexes. The forbidden
 * names are read from a file on first use and cached in a static field for the rest of the
 * process.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bars.Gameplay {
    public static class CharacterContentRules {
        public const string RulesVersion = "bars-back-story-content-rules-1";
        /// <summary>
        /// Upper bound on sentence length in characters, inclusive: a 240-character sentence passes
        /// the shape test and a 241-character one gets plain-shape.
        /// </summary>
        public const int MaxProseLength = 240;
        public const int MinorAgeYears = 18;
        /// <summary>
        /// Every id that SentenceRefusal returns appears in this list.
        /// </summary>
        public static readonly string[] ClauseIds = {
            "ascii-only", "no-proper-names", "no-digits", "no-record-marks",
            "no-sexual-content", "no-minor-intimacy", "never-glorified",
            "plain-shape", "name-shape", "no-forbidden-names",
        };

        /// <summary>
        /// Matched as whole words and case-insensitively through WordPattern. Inflected forms are
        /// listed separately because a term never matches as part of a longer word, so "sex" does
        /// not fire on "Sussex" or "sexy".
        /// </summary>
        public static readonly string[] SexualTerms = {
            "sex", "sexes", "sexual", "sexually", "sexuality", "intercourse", "erotic",
            "erotica", "rape", "raped", "rapes", "raping", "rapist", "rapists", "molest",
            "molests", "molested", "molesting", "molestation", "molester", "incest",
            "incestuous", "pedophile", "pedophilia", "paedophile", "paedophilia", "sodomy",
            "sodomised", "sodomized", "statutory", "prostitute", "prostitutes",
            "prostitution", "brothel", "brothels", "pimp", "pimped", "porn", "porno",
            "pornography", "pornographic", "nude", "nudes", "nudity", "naked", "genital",
            "genitals", "genitalia", "orgasm", "orgasms", "fondle", "fondled", "fondling",
            "grope", "groped", "groping", "lewd", "obscene", "indecent", "sexed", "sexing",
            "sodomise", "sodomize", "sodomising", "sodomizing", "prostituting", "molests",
            "fondles", "gropes", "raper", "ravish", "ravished", "ravishing",
        };

        /// <summary>
        /// Checked only when SentenceRefusal is called with minorStage set; otherwise these words
        /// pass.
        /// </summary>
        public static readonly string[] MinorIntimacyTerms = {
            "romance", "romances", "romantic", "romantically", "girlfriend", "girlfriends",
            "boyfriend", "boyfriends", "lover", "lovers", "kiss", "kissed", "kisses",
            "kissing", "flirt", "flirted", "flirting", "seduce", "seduced", "seducing",
            "seduction", "seductive", "marry", "married", "marries", "marrying",
            "marriage", "marriages", "spouse", "spouses", "husband", "wife", "courtship",
            "intimate", "intimately", "intimacy", "consummate", "consummated", "romancing",
            "flirts", "seduces", "wedding", "weddings", "engaged", "engagement",
        };

        /// <summary>
        /// Any of these words anywhere in the sentence gives never-glorified, whatever the context.
        /// </summary>
        public static readonly string[] AdmiringTerms = {
            "glorious", "gloriously", "glory", "glorified", "glorifies", "glorify",
            "glamorous", "glamourous", "glamorise", "glamorize", "legendary", "legend",
            "badass", "notorious", "notoriety", "infamous", "infamy", "triumphant",
            "triumphantly", "fearsome", "feared", "awesome", "epic", "heroic", "heroically",
            "brag", "brags", "bragged", "bragging", "boast", "boasts", "boasted", "boasting",
            "swagger", "swaggered", "untouchable", "unstoppable", "ruthlessly", "gleefully",
            "savoured", "savored", "relished", "glorifying", "glamorising", "glamorizing",
            "glamorised", "glamorized", "swaggering", "relishing", "relishes", "savouring",
            "savoring", "triumph", "triumphs", "triumphed", "hero", "heroes", "heroism",
            "fearlessly", "notoriously", "legendarily",
        };

        // Case-number / docket layout.
        public static readonly string[] RecordMarks = {
            " v. ", " v ", " vs. ", " vs ", "case no", "case number", "docket",
            "indictment no", "penal code", "statute no", "u.s.c", "et al",
            "cause no", "file no",
        };

        /// <summary>
        /// Compiled once at type initialisation. Static initialisers run in textual order, so the
        /// term arrays above are already assigned here; moving these fields above them would hand
        /// WordPattern a null array.
        /// </summary>
        static readonly Regex Sexual = WordPattern(SexualTerms);
        static readonly Regex MinorIntimacy = WordPattern(MinorIntimacyTerms);
        static readonly Regex Admiring = WordPattern(AdmiringTerms);
        // "I", "I'd", "I'm", "I've" and "I'll" are not names.
        static readonly Regex PronounI = new Regex(@"^I(?:'(?:d|m|ve|ll))?[^A-Za-z]*\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Cache for ForbiddenNames: null until the first successful load, then kept for the life
        /// of the process, so later edits to the file or the environment variable are not seen.
        /// </summary>
        static string[] forbidden;

        /// <summary>
        /// Builds one alternation of the terms, inserted without escaping, between a start-of-text
        /// or non-letter guard and a lookahead that refuses a following letter. With IgnoreCase the
        /// guard also rejects capitals, so "Rape" matches at the start of a sentence but "rape"
        /// inside "Grapevine" does not.
        /// </summary>
        static Regex WordPattern(string[] terms) {
            return new Regex(@"(?:^|[^a-z])(" + string.Join("|", terms) +
                @")(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// Why `text` fails the written floor, or null when it passes.
        public static string SentenceRefusal(string text, bool minorStage) {
            // A null sentence is reported as plain-shape before any other check runs.
            if (text == null) return "plain-shape";
            // Anything outside printable ASCII, including tabs and newlines, is refused here, so
            // the later checks only ever see printable ASCII.
            if (text.Any(ch => ch < 32 || ch > 126)) return "ascii-only";
            if (text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)
                    .Any(word => word[0] >= 'A' && word[0] <= 'Z' && !PronounI.IsMatch(word))) return "no-proper-names";
            // Digits are refused outright, before RecordMarkIn ever sees the text.
            if (text.Any(ch => ch >= '0' && ch <= '9')) return "no-digits";
            if (RecordMarkIn(text) != null) return "no-record-marks";
            if (Sexual.IsMatch(text)) return "no-sexual-content";
            if (minorStage && MinorIntimacy.IsMatch(text)) return "no-minor-intimacy";
            if (Admiring.IsMatch(text)) return "never-glorified";
            // No leading or trailing spaces, not empty, no ! or ?, at most MaxProseLength
            // characters, a capital first letter, and exactly one full stop, which must be last.
            // The length test comes before text[0] in the chain, so an empty string never indexes
            // out of range. "He left, then came back." passes; "He left. He came back." fails on
            // the second full stop.
            if (text.Trim() != text || text.Length == 0 || text.Contains('!') || text.Contains('?') ||
                    text.Length > MaxProseLength || text[0] < 'A' || text[0] > 'Z' ||
                    !text.EndsWith(".", StringComparison.Ordinal) || text.Count(ch => ch == '.') != 1) return "plain-shape";

            // The local copy shadows the static cache. The first call may read the name file here;
            // if the read throws, the exception leaves SentenceRefusal and the cache stays null,
            // so the next call tries again.
            var forbidden = ForbiddenNames();
            if (forbidden.Length > 0) {
                // Lowercases the text, turns every run of non-letters into one space and pads both
                // ends, so names compare as whole words: "He met a smith." becomes " he met a
                // smith " and a listed "smith" matches.
                var words = " " + Regex.Replace(text.ToLowerInvariant(), @"[^a-z]+", " ") + " ";
                if (forbidden.Any(name => words.Contains(" " + name + " "))) return "no-forbidden-names";
            }
            return null;
        }

        /// <summary>
        /// ASCII only; capitals and every other character count as non-letters.
        /// </summary>
        static bool IsLowerLetter(char ch) {
            return ch >= 'a' && ch <= 'z';
        }

        /// The first record marker found at a word boundary, or null.
        static string RecordMarkIn(string text) {
            // Lowercased and padded with one space at each end, so marks that begin or end with a
            // space, such as " v. ", also match at the very start or end of the sentence.
            var padded = " " + text.ToLowerInvariant() + " ";
            // Marks are tried in array order and every occurrence of each is tested, so the result
            // is the first mark in RecordMarks that fits anywhere, not the one nearest the start.
            foreach (var mark in RecordMarks) {
                for (var at = padded.IndexOf(mark, StringComparison.Ordinal); at >= 0;
                        at = padded.IndexOf(mark, at + 1, StringComparison.Ordinal)) {
                    if (IsRecordMarkAt(padded, mark, at)) return mark;
                }
            }
            return null;
        }

        /// <summary>
        /// A "no" marker counts only when its next non-space character, after an optional "s", is
        /// one of these.
        /// </summary>
        const string NumberSignFollowers = ".:#0123456789";

        static bool IsRecordMarkAt(string padded, string mark, int at) {
            // A letter-led mark preceded by a letter sits inside a longer word, as "cause no" does
            // inside "because no". padded[at - 1] is read only for letter-led marks, and the
            // leading pad space keeps those at index 1 or more.
            if (IsLowerLetter(mark[0]) && IsLowerLetter(padded[at - 1])) return false;
            var after = at + mark.Length;
            // `no. 123` is a case number; `No customers served.` is prose.
            if (mark.EndsWith(" no", StringComparison.Ordinal)) {
                // For "case nos. " the s and the spaces are skipped and "." returns true; for
                // "case no one" the next character is o, so the text counts as prose.
                var follow = after < padded.Length && padded[after] == 's' ? after + 1 : after;
                while (follow < padded.Length && padded[follow] == ' ') follow++;
                return follow < padded.Length && NumberSignFollowers.IndexOf(padded[follow]) >= 0;
            }
            // Other marks need a non-letter after them unless they end in a space, so "docket,"
            // matches and "dockets" does not. padded[after] is read only for marks ending in a
            // letter, which cannot cover the final pad space, so the index stays in range.
            return !IsLowerLetter(mark[mark.Length - 1]) || !IsLowerLetter(padded[after]);
        }

        /// <summary>
        /// With BARS_FORBIDDEN_NAME_FILE unset or empty, the cached list is empty and
        /// SentenceRefusal skips the name check. Otherwise lines are split on \n, trimmed (which
        /// also drops a trailing \r) and lowercased, and blank lines and lines starting with # are
        /// ignored.
        /// </summary>
        public static string[] ForbiddenNames() {
            if (forbidden != null) return forbidden;
            var path = Environment.GetEnvironmentVariable("BARS_FORBIDDEN_NAME_FILE");
            forbidden = string.IsNullOrEmpty(path) ? Array.Empty<string>() :
                File.ReadAllText(path).Split('\n').Select(line => line.Trim().ToLowerInvariant())
                    .Where(line => line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal)).ToArray();
            return forbidden;
        }
    }
}

/*
 * Cleans and checks character names. WithoutLimit is the shared first step. Compatible applies
 * NfkcSupplement mappings and NFKC normalisation while keeping lone surrogates, and then
 * whitespace runs collapse to single spaces, with leading and trailing runs dropped. Normalized
 * cuts that result to MaxCodePoints code points. IsValid counts code points and checks each one's
 * Unicode category. IsValidGlobal also rejects the reserved placeholder after normalising. Every
 * loop steps with UnitLength, so a surrogate pair counts as one code point and a lone surrogate
 * counts as one unit.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Bars.Gameplay;

namespace Bars.Online
{
    /// <summary>The one place that says what is a character's real in-world name: "New Arrival" is
    /// the unnamed placeholder and is never accepted as a chosen name.</summary>
    public static class BarsCharacterNames
    {
        public const string Unnamed = "New Arrival";
        public const int MaxCodePoints = 24;
        /// <summary>
        /// The wording matches the checks below: 2 to MaxCodePoints code points, letters or digits
        /// with marks and AllowedPunctuation, and not the reserved placeholder.
        /// </summary>
        public const string InvalidGlobalName =
            "Choose a real in-world name other than New Arrival. Use 2–24 letters or numbers; spaces, apostrophes, hyphens, and periods are allowed.";

        /// <summary>Punctuation accepted by character; every entry is a single UTF-16 unit.</summary>
        private const string AllowedPunctuation = " '’-.";

        /// <summary>
        /// Example: "  Ann   Lee  " becomes "Ann Lee". A 30-letter name keeps its first 24 code
        /// points.
        /// </summary>
        public static string Normalized(string value)
        {
            string compatible = WithoutLimit(value);
            // end counts UTF-16 units while taken counts code points, so the cut never splits a
            // surrogate pair.
            int end = 0;
            for (int taken = 0; end < compatible.Length && taken < MaxCodePoints; taken++)
                end += UnitLength(compatible, end);
            return compatible.Substring(0, end);
        }

        public static bool IsValid(string value)
        {
            string compatible = WithoutLimit(value);
            int codePoints = 0;
            bool hasAlphanumeric = false;
            bool ok = true;
            for (int i = 0; i < compatible.Length; i += UnitLength(compatible, i))
            {
                codePoints++;
                UnicodeCategory type = CharUnicodeInfo.GetUnicodeCategory(compatible, i);
                bool alphanumeric = LetterOrDigit(type);
                hasAlphanumeric |= alphanumeric;
                // A code point passes if it is a letter or digit, a combining mark, or a
                // single-unit character from AllowedPunctuation. Once any code point fails, ok
                // stays false. A lone surrogate or a symbol made of a surrogate pair fails every
                // test.
                ok &= alphanumeric || type == UnicodeCategory.NonSpacingMark ||
                    type == UnicodeCategory.SpacingCombiningMark ||
                    type == UnicodeCategory.EnclosingMark ||
                    UnitLength(compatible, i) == 1 && AllowedPunctuation.IndexOf(compatible[i]) >= 0;
            }
            // Examples: "A" fails on length, "--" has no letter or digit, and "O'Neil" passes.
            return codePoints >= 2 && codePoints <= MaxCodePoints && hasAlphanumeric && ok;
        }

        /// <summary>
        /// IsReserved receives the cleaned form, so " new   ARRIVAL " collapses to "new ARRIVAL"
        /// and is rejected.
        /// </summary>
        public static bool IsValidGlobal(string value) =>
            IsValid(value) && !IsReserved(Normalized(value));

        /// <summary>Case-insensitive only for ASCII letters and the dotted and dotless I; every
        /// other character folds to itself.</summary>
        public static bool IsReserved(string normalized)
        {
            // Length is compared in UTF-16 units before folding. NFKC has already run in
            // Normalized, so any mapping to ASCII happens before this per-character comparison.
            if (normalized == null || normalized.Length != Unnamed.Length) return false;
            for (int i = 0; i < Unnamed.Length; i++)
                if (Fold(normalized[i]) != char.ToLowerInvariant(Unnamed[i])) return false;
            return true;
        }

        private static char Fold(char c)
        {
            switch (c)
            {
                case '\u0131':
                case '\u0130':
                    return 'i';
                default:
                    return c < '\u0080' ? char.ToLowerInvariant(c) : c;
            }
        }

        private static bool LetterOrDigit(UnicodeCategory category)
        {
            switch (category)
            {
                case UnicodeCategory.UppercaseLetter:
                case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter:
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.OtherLetter:
                case UnicodeCategory.DecimalDigitNumber:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// separated is set only after something has been appended, so leading whitespace is
        /// dropped. A space is added only in front of the next kept code point, so trailing
        /// whitespace is dropped too. Whitespace means BarsOnlineContract.KotlinWhitespace or
        /// U+FEFF, and only single-unit characters are tested.
        /// </summary>
        private static string WithoutLimit(string value)
        {
            string compatible = Compatible(value ?? "");
            var builder = new StringBuilder(compatible.Length);
            bool separated = false;
            for (int i = 0; i < compatible.Length; i += UnitLength(compatible, i))
            {
                int length = UnitLength(compatible, i);
                if (length == 1 && (BarsOnlineContract.KotlinWhitespace(compatible[i]) || compatible[i] == '\uFEFF'))
                {
                    if (builder.Length > 0) separated = true;
                    continue;
                }
                if (separated) builder.Append(' ');
                builder.Append(compatible, i, length);
                separated = false;
            }
            return builder.ToString();
        }

        /// <summary>Lone surrogates are kept as they are; the runs between them are supplemented
        /// and NFKC-normalized.</summary>
        private static string Compatible(string value)
        {
            var parts = new StringBuilder(value.Length);
            int start = 0;
            for (int i = 0; i < value.Length; i += UnitLength(value, i))
            {
                // A unit is a lone surrogate when it is not the start of a pair and is itself a
                // surrogate. The run before it is mapped and normalised, then the surrogate itself
                // is appended unchanged.
                if (UnitLength(value, i) != 2 && char.IsSurrogate(value[i]))
                {
                    parts.Append(Supplemented(value.Substring(start, i - start)).Normalize(NormalizationForm.FormKC))
                        .Append(value[i]);
                    // A lone surrogate is one unit wide, so the next run starts right after it.
                    start = i + 1;
                }
            }
            // The final run, and the whole string when there is no lone surrogate, goes through
            // the same mapping and normalisation.
            return parts.Append(Supplemented(value.Substring(start)).Normalize(NormalizationForm.FormKC)).ToString();
        }

        /// <summary>Applies the extra compatibility mappings NfkcSupplement knows for single
        /// characters and surrogate pairs; a string with none comes back unchanged.</summary>
        private static string Supplemented(string value)
        {
            StringBuilder builder = null;
            for (int i = 0; i < value.Length; i += UnitLength(value, i))
            {
                int length = UnitLength(value, i);
                // Lone surrogates are never looked up. A pair is looked up by its combined code
                // point.
                string replacement = length == 1 && char.IsSurrogate(value[i])
                    ? null
                    : NfkcSupplement.Mapping(length == 2 ? char.ConvertToUtf32(value[i], value[i + 1]) : value[i]);
                if (replacement == null)
                {
                    builder?.Append(value, i, length);
                    continue;
                }
                // The builder is created only at the first replacement and first copies the
                // untouched prefix. Until then, unmapped units are not copied at all.
                if (builder == null) builder = new StringBuilder(value.Length + 8).Append(value, 0, i);
                builder.Append(replacement);
            }
            return builder == null ? value : builder.ToString();
        }

        /// <summary>
        /// Returns 2 only for a high surrogate directly followed by a low one. A high surrogate at
        /// the end of the string, or a low surrogate on its own, gives 1.
        /// </summary>
        private static int UnitLength(string text, int index) =>
            char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ? 2 : 1;
    }
}

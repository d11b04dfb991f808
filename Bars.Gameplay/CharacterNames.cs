/*
 * Cleans and checks character names. Input goes through NFKC compatibility normalization, with
 * extra mappings from NfkcSupplement.Mapping applied first. Whitespace is then collapsed and
 * trimmed. Normalized cuts the result to MaxCodePoints code points. IsValid checks its length and
 * characters, and IsValidGlobal also rejects a name equal to a reserved one when case is ignored.
 */
using System.Globalization;
using System.Text;

namespace Bars.Gameplay;

public static class CharacterNames {
    public const int MaxCodePoints = 24;
    private const string AllowedPunctuation = " '’-.";

    public static string Normalized(string? value) {
        var text = WithoutLimit(value);
        var end = 0;
        // Counts code points rather than chars, so a surrogate pair moves end by 2 and is never
        // split; a 30-code-point name keeps its first 24.
        for (var count = 0; end < text.Length && count < MaxCodePoints; count++) end += UnitLength(text, end);
        return text[..end];
    }

    public static bool IsValid(string? value) {
        var text = WithoutLimit(value);
        var count = 0;
        var initial = false;
        var allowed = true;
        for (var index = 0; index < text.Length; index += UnitLength(text, index)) {
            count++;
            var category = CharUnicodeInfo.GetUnicodeCategory(text, index);
            var letterOrDigit = LetterOrDigit(category);
            // At least one letter or digit is needed, so a name such as "--" fails.
            initial |= letterOrDigit;
            // A lone surrogate has category Surrogate and is not in AllowedPunctuation, so it
            // makes the name invalid.
            allowed &= letterOrDigit ||
                       category is UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
                           or UnicodeCategory.NonSpacingMark ||
                       UnitLength(text, index) == 1 && AllowedPunctuation.IndexOf(text[index]) >= 0;
        }
        // Counts after whitespace collapsing, so "  a  b " becomes "a b" with 3 code points and
        // passes, while "a" alone fails.
        return count is >= 2 and <= MaxCodePoints && initial && allowed;
    }

    public static bool IsValidGlobal(string? value, string? reserved) => IsValid(value) && !IsReserved(Normalized(value), reserved);

    public static bool IsReserved(string? normalized, string? reserved) {
        // Lengths are compared in UTF-16 units before any folding.
        if (normalized is null || reserved is null || normalized.Length != reserved.Length) return false;
        for (var i = 0; i < reserved.Length; i++) if (Fold(normalized[i]) != char.ToLowerInvariant(reserved[i])) return false;
        return true;
    }

    private static char Fold(char c) => c is '\u0130' or '\u0131' ? 'i' : c < 128 ? char.ToLowerInvariant(c) : c;

    private static bool LetterOrDigit(UnicodeCategory category) => category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or
        UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.DecimalDigitNumber;

    public static bool KotlinWhitespace(char c) => c is ' ' or >= '\t' and <= '\r' or >= '\u001c' and <= '\u001f' ||
        CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator;

    private static string WithoutLimit(string? value) {
        var text = Compatible(value ?? "");
        var words = new StringBuilder(text.Length);
        var spaced = false;
        for (var index = 0; index < text.Length; index += UnitLength(text, index)) {
            var length = UnitLength(text, index);
            // Whitespace and BOM are skipped, and a pending space is written only before the next
            // kept unit, so leading and trailing runs vanish and inner runs become one space.
            if (length == 1 && (KotlinWhitespace(text[index]) || text[index] == '\uFEFF')) {
                if (words.Length > 0) spaced = true;
                continue;
            }
            if (spaced) words.Append(' ');
            words.Append(text, index, length);
            spaced = false;
        }
        return words.ToString();
    }

    private static string Compatible(string value) {
        var text = new StringBuilder(value.Length);
        var copied = 0;
        for (var index = 0; index < value.Length; index += UnitLength(value, index)) {
            // Lone surrogates split the text. Each segment is normalized separately and the
            // surrogate is copied unchanged, because Normalize throws on invalid UTF-16.
            if (UnitLength(value, index) == 2 || !char.IsSurrogate(value[index])) continue;
            text.Append(Supplemented(value[copied..index]).Normalize(NormalizationForm.FormKC)).Append(value[index]);
            copied = index + 1;
        }
        return text.Append(Supplemented(value[copied..]).Normalize(NormalizationForm.FormKC)).ToString();
    }

    private static string Supplemented(string value) {
        StringBuilder? text = null;
        for (var index = 0; index < value.Length; index += UnitLength(value, index)) {
            var length = UnitLength(value, index);
            var code = length == 1 && char.IsSurrogate(value[index]) ? null : NfkcSupplement.Mapping(length == 2 ? char.ConvertToUtf32(value[index], value[index + 1]) : value[index]);
            // The builder is created only at the first mapped code point; if none is mapped, the
            // input string is returned as is.
            if (code is null) text?.Append(value, index, length);
            else (text ??= new StringBuilder(value.Length + 8).Append(value, 0, index)).Append(code);
        }
        return text?.ToString() ?? value;
    }

    /// <summary>
    /// Returns 2 only for a high surrogate followed by a low one; any lone surrogate counts as 1.
    /// </summary>
    private static int UnitLength(string text, int index) => char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ? 2 : 1;
}

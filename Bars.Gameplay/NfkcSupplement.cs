namespace Bars.Gameplay
{
    /// <summary>
    /// The NFKC compatibility mappings that Unicode added after 15.0, the version this runtime's
    /// normalizer implements: the modifier capital S and the outlined Latin capitals and digits.
    /// Name rules apply them per code point before String.Normalize, so a name normalizes here as
    /// it does under a current normalizer.
    /// </summary>
    public static class NfkcSupplement
    {
        /// <summary>The text a code point stands for, or null where normalization alone is enough.</summary>
        public static string Mapping(int codePoint)
            => codePoint == 0xA7F1 ? "S"
             : codePoint >= 0x1CCD6 && codePoint <= 0x1CCEF ? ((char)('A' + codePoint - 0x1CCD6)).ToString()
             : codePoint >= 0x1CCF0 && codePoint <= 0x1CCF9 ? ((char)('0' + codePoint - 0x1CCF0)).ToString()
             : null;
    }
}

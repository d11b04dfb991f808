/*
 * Defines the fixed string codes for whether a fixture was left untouched, searched, tampered
 * with, or both.
 */
namespace Bars.Online
{
    public static class BarsFixtureInteraction
    {
        public const string Untouched = "UNTOUCHED";
        public const string Searched = "SEARCHED";
        public const string Tampered = "TAMPERED";
        public const string SearchedAndTampered = "SEARCHED_AND_TAMPERED";
    }
}

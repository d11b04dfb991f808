/*
 * Supplies a fixed one-sentence pitch for each playable role.
 */
namespace Bars.Gameplay
{
    public static class RoleSummary
    {
        public const string Inmate = "Build a life inside the institution. Choose your allies, protect your property, and decide how far you will go for power.";
        public const string Officer = "Work the housing units, earn promotions, manage conflict, and decide whether your authority serves the institution or yourself.";

        /// <summary>
        /// Matches role names exactly and case-sensitively; any other name, including null, yields
        /// an empty string.
        /// </summary>
        public static string For(string role)
        {
            switch (role)
            {
                case "Inmate": return Inmate;
                case "Officer": return Officer;
                default: return "";
            }
        }
    }
}

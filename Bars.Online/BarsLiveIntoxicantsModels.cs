/*
 * Plain data classes for the intoxicants section. They cover the catalogue entries and section
 * state that BarsLiveIntoxicantsReader fills from the run, and the row and page shapes that
 * BarsLiveIntoxicantsText builds from them. They hold no logic, and their defaults keep every
 * string and array non-null, so an unread section can still be rendered.
 */
namespace Bars.Online
{
    // The intoxicants section as read from the run: its catalogue, the player's
    // state, and the rows shown on the page.
    public sealed class BarsLiveIntoxicantType
    {
        public string id = "";
        public string label = "";
        public string singular = "";
        public bool paraphernalia;
    }

    public sealed class BarsLiveIntoxicantItem
    {
        public string id = "";
        public string name = "";
        public string kind = "";
        public string kindLabel = "";
        public string subType = "";
        public string description = "";
        public int price;
        public int duration;
        public int heat;
        public int healthDelta;
        public int staminaDelta;
        public int impairment;
        public int hookStrength;
        /// <summary>
        /// Kinds of paraphernalia the item can be taken with. Any one held tool of a listed kind is
        /// enough, and an empty list means no tool is needed.
        /// </summary>
        public string[] needs = System.Array.Empty<string>();
        /// <summary>
        /// A brewed item is paid for from a held batch of the brewed product instead of with
        /// credits.
        /// </summary>
        public bool brewed;
    }

    public sealed class BarsLiveParaphernalia
    {
        public string id = "";
        public string name = "";
        public string kind = "";
        public string kindLabel = "";
        public string makeLabel = "";
        public string make = "";
        public string description = "";
        public int price;
        public int heat;
        public int detectionRisk;
        public int useHealthDelta;
    }

    public sealed class BarsLiveIntoxicants
    {
        /// <summary>
        /// Set only by the reader when the run has an intoxicants section, so a default instance
        /// leaves it false.
        /// </summary>
        public bool present;
        public bool visible;
        public string block = "";

        public string summary = "Clean";
        public bool intoxicated;
        /// <summary>Time left in the state.</summary>
        public int momentsLeft;
        public int impairment;

        public int dependence;
        public bool hooked;

        public int timesUsed;
        public int creditsSpent;

        public string lastNotice = "";

        public string brewedProductId = "";
        /// <summary>
        /// Used as the divisor when prices are expressed in coffees, so it must stay positive. The
        /// reader replaces a missing or non-positive price with 34.
        /// </summary>
        public int coffeePrice = 34;

        /// <summary>
        /// Maps the inventory id of a held dose to the id of the substance item it contains.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> heldDoses =
            new System.Collections.Generic.Dictionary<string, string>();

        public BarsLiveIntoxicantType[] types = System.Array.Empty<BarsLiveIntoxicantType>();
        public BarsLiveIntoxicantItem[] items = System.Array.Empty<BarsLiveIntoxicantItem>();
        public BarsLiveParaphernalia[] paraphernalia = System.Array.Empty<BarsLiveParaphernalia>();
        public string[] log = System.Array.Empty<string>();
    }

    public sealed class BarsLiveIntoxicantRow
    {
        public string id = "";
        public string kindLabel = "";
        public string title = "";
        public string meta = "";
        public string heat = "";
        public string description = "";
        public string effects = "";
        public string needs = "";
        public string button = "";
        public bool canTake;
        public string unavailable = "";
        /// <summary>
        /// Inventory id of a held dose of this substance that can be used now, or blank.
        /// </summary>
        public string heldDoseItemId = "";
    }

    public sealed class BarsLiveParaphernaliaRow
    {
        public string id = "";
        public string kindLabel = "";
        public string title = "";
        public string meta = "";
        public string heat = "";
        public string description = "";
        public string risk = "";
        public bool canGet;
        /// <summary>
        /// True when the inventory holds at least one, and a held tool is never offered for
        /// purchase again.
        /// </summary>
        public bool held;
        public string unavailable = "";
    }

    public sealed class BarsLiveIntoxicantsPage
    {
        public bool visible;
        public string summary = "";
        public string status = "";
        public string inYou = "";
        public string hold = "";
        public string block = "";
        public string lastNotice = "";
        public string warning = "";
        public BarsLiveIntoxicantRow[] drugs = System.Array.Empty<BarsLiveIntoxicantRow>();
        public BarsLiveParaphernaliaRow[] tools = System.Array.Empty<BarsLiveParaphernaliaRow>();
        public string[] log = System.Array.Empty<string>();
    }
}

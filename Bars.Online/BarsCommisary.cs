/*
 * Data types for the player's economy, gathered in BarsEconomySummary: wallet balances, catalog
 * and inventory items, craft recipes with their inputs, and per-fixture search and tamper flags.
 * The summary's two methods only query its arrays. Owned totals one item's quantity, and
 * FixtureInteraction reduces one fixture's flags to a status string.
 */
using System;
using System.Linq;

namespace Bars.Online
{
    public sealed class BarsWallet
    {
        public int commissaryCredits;
        public int barsCoins;
        public int instantMailTokens;
        public int lifetimeTurnPay;
    }

    public sealed class BarsCatalogItem
    {
        public string id;
        public string name;
        public string description;
        public string category;
        public string foodGroup;
        public string serving;
        public string currency;
        public string weaponClass;
        public string sourceMaterial;
        public int mealPoints;
        public int lockerLimit;
        public int price;
        public int quantity;
        public int combatPower;
        public int detectionRisk;
        public bool isProtected;
        public bool stealable;
        public string[] colors = Array.Empty<string>();
    }

    public sealed class BarsCraftInput
    {
        public string itemId;
        public string itemName;
        public int quantity;
    }

    public sealed class BarsFixtureState
    {
        public string locationId = "";
        public string fixtureId = "";
        public bool searched;
        public bool tampered;
    }

    public sealed class BarsCraftRecipe
    {
        public string id;
        public string name;
        public string description;
        public string outputItemId;
        public string outputName;
        public int outputQuantity;
        public int attentionRisk;
        public int durationMinutes;
        public int minimumInputAgeMinutes;
        public string locationRule;
        public string weaponClass;
        public BarsCraftInput[] inputs = Array.Empty<BarsCraftInput>();
    }

    public sealed class BarsEconomySummary
    {
        public BarsWallet wallet;
        public BarsCatalogItem[] catalog = Array.Empty<BarsCatalogItem>();
        public BarsCatalogItem[] inventory = Array.Empty<BarsCatalogItem>();
        public string equippedOutfitId;
        public BarsCraftRecipe[] craftRecipes = Array.Empty<BarsCraftRecipe>();
        public BarsFixtureState[] fixtureStates = Array.Empty<BarsFixtureState>();

        /// <summary>
        /// Sums every inventory entry with that id, so an item split into entries of 2 and 3 gives
        /// 5. An id with no entry gives 0.
        /// </summary>
        public int Owned(string itemId)
        {
            return inventory.Where(i => i.id == itemId).Sum(i => i.quantity);
        }

        /// <summary>
        /// The fixture is matched on both location and fixture id, and when several entries match,
        /// the last one wins. Having no entry and having an entry with neither flag set both give
        /// "UNTOUCHED".
        /// </summary>
        public string FixtureInteraction(string locationId, string fixtureId)
        {
            BarsFixtureState state = fixtureStates.LastOrDefault(s => s.locationId == locationId && s.fixtureId == fixtureId);
            if (state == null) return "UNTOUCHED";
            if (state.tampered && state.searched) return "SEARCHED_AND_TAMPERED";
            if (state.tampered) return "TAMPERED";
            return state.searched ? "SEARCHED" : "UNTOUCHED";
        }
    }
}

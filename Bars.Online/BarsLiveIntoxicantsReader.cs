/*
 * Reads the run's intoxicants JSON into section state, then builds the displayed page from that
 * state, the player's credits and an inventory map. The private readers turn a missing, null or
 * wrongly typed value into an empty string, zero, false or an empty array, so a partial section
 * reads as defaults rather than failing on wrong types. Page never touches JSON: it takes the
 * result of Read and a dictionary from Inventory, picks a tool per substance with ToolFor, and
 * prices everything in credits and coffees.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bars.Online
{
    /// <summary>
    /// Reads the run's intoxicants section into the official shape.
    /// </summary>
    public static class BarsLiveIntoxicantsReader
    {
        /// <summary>
        /// A number or boolean under the key also yields an empty string, because nothing is
        /// converted to text.
        /// </summary>
        static string Text(BarsJsonValue json, string key)
        {
            return json != null && json.TryGet(key, out var v) && v.kind == BarsJsonKind.String
                ? v.AsString()
                : "";
        }

        // Clamped to the int range before the cast, whether the number arrives as a
        // whole number or as a double.
        static int Int(BarsJsonValue json, string key)
        {
            if (json == null || !json.TryGet(key, out var v) || v.kind != BarsJsonKind.Number)
            {
                return 0;
            }

            // Trying the whole-number form first keeps large integers exact. For example,
            // 3000000000 clamps to 2147483647.
            var a = v.AsLong();
            if (a != null)
            {
                return (int)System.Math.Max(int.MinValue, System.Math.Min(int.MaxValue, a.Value));
            }

            var d = v.AsDouble();
            // A fractional value is truncated toward zero before clamping, so 2.9 gives 2 and -2.9
            // gives -2. A number readable in neither form gives 0.
            return d == null
                ? 0
                : (int)System.Math.Max(int.MinValue,
                    System.Math.Min(int.MaxValue, System.Math.Truncate(d.Value)));
        }

        /// <summary>
        /// True only for a boolean true or the string "true" in any letter case. Numbers such as 1,
        /// and any other strings, read as false.
        /// </summary>
        static bool Bool(BarsJsonValue json, string key)
        {
            if (json == null || !json.TryGet(key, out var v))
            {
                return false;
            }

            return v.kind == BarsJsonKind.Boolean
                ? v.AsBoolean() == true
                : v.kind == BarsJsonKind.String
                    && v.AsString().Equals("true", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null array gives an empty sequence, and entries that are not objects are skipped, so
        /// mixed arrays keep only their objects.
        /// </summary>
        static IEnumerable<BarsJsonValue> Objects(BarsJsonValue array) =>
            array?.Items.Where(v => v.kind == BarsJsonKind.Object) ?? Enumerable.Empty<BarsJsonValue>();

        /// <summary>
        /// Non-string entries are dropped rather than converted, and the remaining strings keep
        /// their original order.
        /// </summary>
        static string[] Strings(BarsJsonValue array) =>
            array?.Items.Where(v => v.kind == BarsJsonKind.String).Select(v => v.AsString()).ToArray()
            ?? System.Array.Empty<string>();

        /// <summary>
        /// Without an intoxicants object the result is a default instance, whose present flag stays
        /// false and whose summary reads "Clean".
        /// </summary>
        public static BarsLiveIntoxicants Read(BarsJsonValue game)
        {
            var node = game?.OptObject("intoxicants");
            if (node == null)
            {
                return new BarsLiveIntoxicants();
            }

            // The catalogue is optional and every read from it is null-checked. A missing
            // catalogue gives empty types, items, paraphernalia and held doses, a blank brewed
            // product id and the default coffee price.
            var c = node.OptObject("catalog");

            // Types are kept even with a blank id, unlike items and paraphernalia, which are
            // filtered after mapping.
            var types = Objects(c?.OptArray("types")).Select(t => new BarsLiveIntoxicantType
            {
                id = Text(t, "id"),
                label = Text(t, "label"),
                singular = Text(t, "singular"),
                paraphernalia = Bool(t, "paraphernalia"),
            }).ToArray();

            // Used only when an item or tool gives no kindLabel of its own. It returns the label
            // of the first type whose id matches exactly, case included, or blank when none does.
            // It reads the types array built just above, so the types must be read first.
            string KindLabel(string kind)
            {
                foreach (var t in types)
                {
                    if (t.id == kind)
                    {
                        return t.label;
                    }
                }

                return "";
            }

            // Entries whose value is missing, blank or not a string are skipped.
            var heldDoses = new Dictionary<string, string>();
            var doses = c?.OptObject("heldDoses");
            if (doses != null)
            {
                foreach (var item in doses.Keys)
                {
                    var substance = Text(doses, item);
                    if (!string.IsNullOrWhiteSpace(substance))
                    {
                        heldDoses[item] = substance;
                    }
                }
            }

            // Missing, zero or negative coffee prices fall back to 34, which keeps the page's
            // coffee count away from a zero divisor. A price of 40 is kept as is.
            int coffee = c == null ? 0 : Int(c, "coffeePrice");
            // A blank summary falls back to "Clean", matching the model default. Items and
            // paraphernalia with a blank id are dropped after mapping, so every row has an id to
            // act on.
            return new BarsLiveIntoxicants
            {
                present = true,
                visible = Bool(node, "visible"),
                block = Text(node, "block"),

                summary = string.IsNullOrWhiteSpace(Text(node, "summary"))
                    ? "Clean"
                    : Text(node, "summary"),
                intoxicated = Bool(node, "intoxicated"),
                momentsLeft = Int(node, "momentsLeft"),
                impairment = Int(node, "impairment"),

                dependence = Int(node, "dependence"),
                hooked = Bool(node, "hooked"),

                timesUsed = Int(node, "timesUsed"),
                creditsSpent = Int(node, "creditsSpent"),

                lastNotice = Text(node, "lastNotice"),
                log = Strings(node.OptArray("log")),

                coffeePrice = coffee > 0 ? coffee : 34,
                brewedProductId = c == null ? "" : Text(c, "brewedProductId"),
                heldDoses = heldDoses,

                types = types,

                items = Objects(c?.OptArray("items")).Select(i => new BarsLiveIntoxicantItem
                {
                    id = Text(i, "id"),
                    name = Text(i, "name"),
                    kind = Text(i, "kind"),
                    kindLabel = string.IsNullOrWhiteSpace(Text(i, "kindLabel"))
                        ? KindLabel(Text(i, "kind"))
                        : Text(i, "kindLabel"),
                    subType = Text(i, "subType"),
                    description = Text(i, "description"),
                    price = Int(i, "price"),
                    duration = Int(i, "duration"),
                    heat = Int(i, "heat"),
                    healthDelta = Int(i, "healthDelta"),
                    staminaDelta = Int(i, "staminaDelta"),
                    impairment = Int(i, "impairment"),
                    hookStrength = Int(i, "hookStrength"),
                    needs = Strings(i.OptArray("needs")),
                    brewed = Bool(i, "brewed"),
                }).Where(i => !string.IsNullOrWhiteSpace(i.id)).ToArray(),

                paraphernalia = Objects(c?.OptArray("paraphernalia")).Select(t => new BarsLiveParaphernalia
                {
                    id = Text(t, "id"),
                    name = Text(t, "name"),
                    kind = Text(t, "kind"),
                    kindLabel = string.IsNullOrWhiteSpace(Text(t, "kindLabel"))
                        ? KindLabel(Text(t, "kind"))
                        : Text(t, "kindLabel"),
                    makeLabel = Text(t, "makeLabel"),
                    make = Text(t, "make"),
                    description = Text(t, "description"),
                    price = Int(t, "price"),
                    heat = Int(t, "heat"),
                    detectionRisk = Int(t, "detectionRisk"),
                    useHealthDelta = Int(t, "useHealthDelta"),
                }).Where(t => !string.IsNullOrWhiteSpace(t.id)).ToArray(),
            };
        }
    }

    /// <summary>
    /// Builds the intoxicants page from what was read: one row per substance and one
    /// per tool, each with what it costs and whether it can be taken or bought now.
    /// </summary>
    public static class BarsLiveIntoxicantsText
    {
        public const string Heading = "What is going around";

        public const string Warning =
            "Everything on this list is a 100-series finding if staff see it on you,"
            + " which is the same series as a weapon: code 112 for using, and code 113"
            + " for carrying a syringe or a pipe even with nothing in you. It ends"
            + " hobby craft, it ends visits, and it follows you into every"
            + " classification review. That is not a warning the game is giving you -"
            + " it is what the number costs.";

        /// <summary>
        /// How many coffees a price is worth, rounded up.
        /// </summary>
        public static int Coffees(int price, int coffeePrice) =>
            (price + coffeePrice - 1) / coffeePrice;

        /// <summary>
        /// A null inventory, or an id it lacks, counts as zero held.
        /// </summary>
        static int Held(Dictionary<string, int> inventory, string id) =>
            inventory != null && inventory.TryGetValue(id, out var n) ? n : 0;

        /// <summary>
        /// Which carried tool will be used for this item: of the held tools the item
        /// needs, the one with the higher <c>useHealthDelta</c>.
        /// </summary>
        public static BarsLiveParaphernalia ToolFor(
            BarsLiveIntoxicants x,
            BarsLiveIntoxicantItem item,
            Dictionary<string, int> inventory)
        {
            // Scans the catalogue in order, and the strict comparison keeps the earlier tool on a
            // tie. Two held matching tools at health -3 and -3 give the first, while -5 and -2
            // give the -2 one. The result is null when no held tool matches.
            BarsLiveParaphernalia pick = null;
            foreach (var tool in x.paraphernalia)
            {
                // A tool counts only with a positive held quantity and a kind listed in the item's
                // needs.
                if (Held(inventory, tool.id) <= 0 || !item.needs.Contains(tool.kind))
                {
                    continue;
                }

                if (pick == null || tool.useHealthDelta > pick.useHealthDelta)
                {
                    pick = tool;
                }
            }

            return pick;
        }

        /// <summary>
        /// "a pipe" / "a syringe or a pipe".
        /// </summary>
        public static string NeedsText(BarsLiveIntoxicants x, BarsLiveIntoxicantItem item) =>
            string.Join(" or ", item.needs.Select(kind =>
                "a " + (x.types.FirstOrDefault(t => t.id == kind)?.singular
                        ?? kind.ToLowerInvariant())));

        /// <summary>
        /// Hidden sections show their block text, or the fixed staff text when the block is blank.
        /// </summary>
        public static string Tile(BarsLiveIntoxicants x) =>
            x.visible ? x.summary : !string.IsNullOrWhiteSpace(x.block) ? x.block : "Not for staff.";

        /// <summary>
        /// Keys compare ordinally, so ids are case-sensitive, and a repeated id keeps the last
        /// quantity given.
        /// </summary>
        public static Dictionary<string, int> Inventory(
            IEnumerable<(string id, int quantity)> items)
        {
            var inventory = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (var (id, quantity) in items)
            {
                inventory[id] = quantity;
            }

            return inventory;
        }

        /// <summary>
        /// Builds one row per catalogue item and one per tool, in catalogue order. Only credits and
        /// the inventory decide what can be taken or bought. A hidden section makes every action
        /// unavailable but still lists the rows.
        /// </summary>
        public static BarsLiveIntoxicantsPage Page(
            BarsLiveIntoxicants x,
            int credits,
            Dictionary<string, int> inventory)
        {
            // Brewed items are paid from a held batch, so credits never decide them. Without a
            // brewed product id, no brewed item can be paid for.
            var holdsBrew = !string.IsNullOrWhiteSpace(x.brewedProductId)
                && Held(inventory, x.brewedProductId) > 0;
            var blocked = !x.visible;

            var drugs = x.items.Select(item =>
            {
                bool canPay = item.brewed ? holdsBrew : credits >= item.price;
                var tool = ToolFor(x, item, inventory);
                // An item with no needs requires no tool; otherwise ToolFor must find a held one.
                bool toolOk = item.needs.Length == 0 || tool != null;

                // Takes the first held dose, in dictionary order, whose substance is this item.
                string heldDoseItemId = "";
                foreach (var d in x.heldDoses)
                {
                    if (d.Value == item.id && Held(inventory, d.Key) > 0)
                    {
                        heldDoseItemId = d.Key;
                        break;
                    }
                }

                // Example meta for a bought item with subType "Leaf", price 70, duration 5 and
                // coffee price 34: "Leaf • 70 credits • about 3 coffees • runs 5 moments", the
                // coffee count being (70 + 33) / 34 = 3. canTake also needs the player not to be
                // intoxicated already. unavailable only explains payment, while a missing tool
                // shows in the needs text. A held dose is offered without the payment check, since
                // it is already owned.
                return new BarsLiveIntoxicantRow
                {
                    id = item.id,
                    kindLabel = item.kindLabel,
                    title = item.name,

                    meta = item.subType + " • "
                        + (item.brewed
                            ? "from your own batch • runs " + item.duration + " moments"
                            : item.price + " credits"
                              + " • about " + Coffees(item.price, x.coffeePrice) + " coffees"
                              + " • runs " + item.duration + " moments"),

                    heat = "+" + item.heat + " heat",
                    description = item.description,

                    effects = "Health " + item.healthDelta
                              + " • stamina " + item.staminaDelta
                              + " • shows on you " + item.impairment + "/100"
                              + " • hooks " + item.hookStrength,

                    needs = item.needs.Length == 0 ? "" : "Needs " + NeedsText(x, item) + " • "
                            + (tool != null
                                ? "you would use your " + tool.name.ToLowerInvariant()
                                  + " (health " + tool.useHealthDelta + ")"
                                : "you have nothing to take it with"),

                    canTake = !blocked && canPay && toolOk && !x.intoxicated,
                    button = item.brewed ? "Pour one" : "Buy and take it",
                    unavailable = !canPay
                        ? item.brewed
                            ? "You have no batch. It has to be brewed first."
                            : "You cannot afford this."
                        : "",
                    heldDoseItemId = !blocked && toolOk && !x.intoxicated ? heldDoseItemId : "",
                };
            }).ToArray();

            // A held tool is never offered again, and its unavailable text says it stays in
            // property. An unheld one is offered when credits cover the price and the section is
            // visible.
            var tools = x.paraphernalia.Select(tool =>
            {
                bool held = Held(inventory, tool.id) > 0;
                bool canBuy = credits >= tool.price;
                return new BarsLiveParaphernaliaRow
                {
                    id = tool.id,
                    kindLabel = tool.kindLabel,
                    title = tool.name,

                    meta = tool.makeLabel + " • " + tool.price + " credits"
                           + " • about " + Coffees(tool.price, x.coffeePrice) + " coffees",

                    heat = "+" + tool.heat + " heat",
                    description = tool.description,
                    risk = "Found in a search " + tool.detectionRisk + "/10"
                           + " • each use: health " + tool.useHealthDelta,

                    held = held,
                    canGet = !blocked && !held && canBuy,
                    unavailable = held
                        ? "In your property. It is kept, not used up, and it can be"
                          + " found on you."
                        : !canBuy
                            ? "You cannot afford this."
                            : "",
                };
            }).ToArray();

            // inYou appears only while intoxicated, with the moment count pluralized, so 1 reads
            // "1 more moment" and 2 reads "2 more moments". hold appears only once hooked.
            return new BarsLiveIntoxicantsPage
            {
                visible = x.visible,
                summary = x.summary,

                status = credits + " credits • dependence " + x.dependence
                         + " • " + x.timesUsed + " times used"
                         + " • " + x.creditsSpent + " spent",

                inYou = !x.intoxicated
                    ? ""
                    : "Impairment " + x.impairment + ". Anyone sober can see it, and"
                      + " an officer who stops you does not need a test to write it."
                      + " It runs for " + x.momentsLeft + " more moment"
                      + (x.momentsLeft == 1 ? "" : "s") + ".",

                hold = !x.hooked
                    ? ""
                    : "Dependence " + x.dependence + ". The same amount does less than"
                      + " it did, and going without now takes something off you every"
                      + " moment until you do.",

                block = x.block,
                lastNotice = x.lastNotice,
                drugs = drugs,
                tools = tools,
                warning = Warning,
                log = x.log,
            };
        }
    }
}

using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>Taking intoxicants and getting the tools for them, and what happens when staff see somebody under
    /// or find a tool on them.
    ///
    /// <list type="bullet">
    /// <item>Being seen under is filed with the catalog's use code.</item>
    /// <item>A tool found on somebody is possession, filed with the possession code whether or not anything was
    /// taken.</item>
    /// <item>Dependence builds with each use, weakens later highs and brings on withdrawal when going without.</item>
    /// </list></summary>
    public static class IntoxicantRules
    {
        static string N(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        static string[] Log(IntoxicantCatalog c, string[] log, string entry)
        {
            string[] next = log.Append(entry).ToArray();
            // Keeps only the newest logKept entries and always returns a new array. For example,
            // with logKept 30 and 31 entries after the append, the oldest one is skipped.
            return next.Skip(Math.Max(0, next.Length - c.logKept)).ToArray();
        }

        /// <summary>
        /// Returns a copy so the caller never shares state with a refused outcome.
        /// </summary>
        static IntoxicantOutcome Refused(
            IntoxicationState state,
            string headline,
            string notice
        ) =>
            new IntoxicantOutcome
            {
                state = state.Copy(),
                headline = headline,
                notice = notice,
            };

        public static bool IsBrewed(IntoxicantCatalog c, string id) => c.Item(id)?.brewed == true;

        public static int PriceOf(IntoxicantCatalog c, string id) =>
            c.Item(id)?.price ?? c.Tool(id)?.price ?? 0;

        /// <summary>The price in coffees, rounded up.</summary>
        public static int CoffeeEquivalent(IntoxicantCatalog c, string id) =>
            (PriceOf(c, id) + c.coffeePrice - 1) / c.coffeePrice;

        /// <summary>The paraphernalia the person is carrying right now, out of their property.</summary>
        public static ParaphernaliaItem[] HeldParaphernalia(
            IntoxicantCatalog c,
            string[] property
        ) =>
            property == null
                ? Array.Empty<ParaphernaliaItem>()
                : c.paraphernalia.Where(t => property.Contains(t.id, StringComparer.Ordinal))
                    .ToArray();

        /// <summary>Names what a thing still needs held, so the player is never shown two different answers to
        /// the same question.</summary>
        public static string NeedsText(IntoxicantCatalog c, IntoxicantItem item) =>
            string.Join(" or ", item.needs.Select(k => "a " + c.Type(k).singular));

        /// <summary>The paraphernalia a use is taken with, if one is held - and, where two will do, the one with
        /// the highest <see cref="ParaphernaliaItem.useHealthDelta"/>.</summary>
        public static ParaphernaliaItem ToolFor(
            IntoxicantCatalog c,
            IntoxicantItem item,
            string[] held
        )
        {
            ParaphernaliaItem chosen = null;
            foreach (ParaphernaliaItem tool in HeldParaphernalia(c, held))
            {
                if (!item.needs.Contains(tool.kind, StringComparer.Ordinal))
                    continue;
                // The strict > keeps the first of equal tools. Tools come in catalog order, not
                // property order.
                if (chosen == null || tool.useHealthDelta > chosen.useHealthDelta)
                    chosen = tool;
            }
            return chosen;
        }

        /// <summary>Takes something, if it exists, nothing is already running, it can be paid for or is brewed
        /// stock, and the tool it needs is held.</summary>
        public static IntoxicantOutcome Consume(
            IntoxicantCatalog c,
            IntoxicationState state,
            string id,
            int credits,
            bool holdsBrewedStock,
            int day,
            string[] held = null
        )
        {
            IntoxicantItem item = c.Item(id);
            if (item == null)
                return Refused(state, "Not something you can take", "Nobody has that.");
            // The refusal copies state and changes nothing else.
            if (state.Intoxicated)
            {
                // Stacking is refused before money or tools are looked at.
                return Refused(
                    state,
                    "You are already in the middle of one",
                    "Stacking it on top of what is already running is how people stop breathing. Wait it out."
                );
            }
            bool brewed = IsBrewed(c, id);
            // Brewed items skip the price check entirely; only holding a batch matters.
            if (brewed)
            {
                if (!holdsBrewedStock)
                {
                    return Refused(
                        state,
                        "No batch",
                        "You have no hooch. It has to be brewed first."
                    );
                }
            }
            else if (credits < item.price)
            {
                return Refused(
                    state,
                    "Not for what you have",
                    item.name
                        + " runs "
                        + N(item.price)
                        + " credits - about "
                        + N(CoffeeEquivalent(c, id))
                        + " coffees - and you have "
                        + N(credits)
                        + ". People run debts for this, and the debts are the dangerous part."
                );
            }
            // A null held list is treated as holding nothing.
            ParaphernaliaItem tool = ToolFor(c, item, held ?? Array.Empty<string>());
            // A thing with no needs is taken even with no tool held, and then tool stays null.
            if (item.needs.Length > 0 && tool == null)
            {
                return Refused(
                    state,
                    "Nothing to take it with",
                    item.name
                        + " needs "
                        + NeedsText(c, item)
                        + ", and you have "
                        + (item.needs.Length == 1 ? "none" : "neither")
                        + ". They are on this list, and they are found like anything else."
                );
            }

            // Dependence weakens the high rather than being a separate mechanic: somebody who knows the dose
            // can feel it less, and "it did less than it usually does" is what people mean by tolerance.
            int potency = FavourRules.Clamp(100 - state.dependence, 45, 100);
            IntoxicationState next = state.Copy();
            next.activeId = id;
            next.momentsLeft = item.duration;
            next.impairment = item.impairment * potency / 100;
            next.dependence = Math.Min(state.dependence + item.hookStrength, 100);
            next.momentsSinceLast = 0;
            next.timesUsed = state.timesUsed + 1;
            // Brewed stock is never charged, and this must match creditsDelta below.
            next.creditsSpent = state.creditsSpent + (brewed ? 0 : item.price);
            next.log = Log(c, state.log, "Day " + N(day) + ": took " + item.name.ToLowerInvariant() + ".");
            return new IntoxicantOutcome
            {
                applied = true,
                state = next,
                headline = item.name,
                notice =
                    item.description
                    + " It runs for "
                    + N(item.duration)
                    + " moments. "
                    + (
                        state.dependence >= c.dependenceBites
                            ? "It does less than it used to, which is what tolerance is."
                            : "Anyone sober who looks at you will know."
                    )
                    + (
                        tool == null
                            ? ""
                            : " You used your "
                                + tool.name.ToLowerInvariant()
                                + (tool.make == "HOMEMADE" ? ", and a homemade one takes its own share every time." : ".")
                    ),
                creditsDelta = brewed ? 0 : -item.price,
                heatDelta = item.heat,
                healthDelta = item.healthDelta
                    + (tool != null ? tool.useHealthDelta : 0),
                staminaDelta = item.staminaDelta,
                resolveDelta = item.resolveDelta,
                toolId = tool?.id ?? "",
            };
        }

        public static ParaphernaliaOutcome Acquire(
            IntoxicantCatalog c,
            string id,
            int credits,
            string[] held
        )
        {
            ParaphernaliaItem item = c.Tool(id);
            if (item == null)
                return new ParaphernaliaOutcome
                {
                    headline = "Not something anybody has",
                    notice = "Nobody has that.",
                };
            // One of each is all anybody keeps.
            if (held != null && held.Contains(item.id, StringComparer.Ordinal))
            {
                return new ParaphernaliaOutcome
                {
                    headline = "You already have one",
                    notice =
                        "One is all anybody keeps. A second "
                        + item.name.ToLowerInvariant()
                        + " is only a second thing for a search to find.",
                };
            }
            if (credits < item.price)
            {
                return new ParaphernaliaOutcome
                {
                    headline = "Not for what you have",
                    notice =
                        item.name
                        + " runs "
                        + N(item.price)
                        + " credits - about "
                        + N(CoffeeEquivalent(c, id))
                        + " coffees - and you have "
                        + N(credits)
                        + ".",
                };
            }
            return new ParaphernaliaOutcome
            {
                applied = true,
                headline = item.name,
                notice =
                    item.description + " It is in your property now, and anything in your property can be found.",
                itemId = item.id,
                creditsDelta = -item.price,
                heatDelta = item.heat,
                routeId = item.routeId,
            };
        }

        /// <summary>What one moment does: a running dose wears down, and without one dependence eases slowly
        /// while withdrawal makes itself felt every few moments.</summary>
        public static IntoxicantAdvance AdvanceMoment(
            IntoxicantCatalog c,
            IntoxicationState state,
            int day
        )
        {
            if (state.Intoxicated)
            {
                int left = state.momentsLeft - 1;
                IntoxicationState next = state.Copy();
                next.momentsLeft = left;
                // Impairment eases by a quarter each moment.
                next.impairment = left <= 0 ? 0 : state.impairment * 3 / 4;
                next.activeId = left <= 0 ? "" : state.activeId;
                next.momentsSinceLast = state.momentsSinceLast + 1;
                return left > 0
                    ? new IntoxicantAdvance { state = next }
                    : new IntoxicantAdvance
                    {
                        state = next,
                        hasNotice = true,
                        notice = "It has worn off. What is left is the tiredness underneath it.",
                    };
            }

            int since = state.momentsSinceLast + 1;
            IntoxicationState advanced = state.Copy();
            advanced.momentsSinceLast = since;

            // Dependence comes back down slowly on its own, one point every six moments.
            advanced.dependence = since % 6 == 0
                ? Math.Max(0, state.dependence - 1)
                : state.dependence;

            // Fires only on every fifth moment without a dose, such as 5, 10 and 15. The test
            // reads dependence from before this moment's easing, so a notice can still come on the
            // moment it drops below dependenceBites.
            if (state.dependence >= c.dependenceBites && since >= 5 && since % 5 == 0)
            {
                advanced.log = Log(
                    c,
                    advanced.log,
                    "Day " + N(day) + ": going without."
                );
                return new IntoxicantAdvance
                {
                    state = advanced,
                    hasNotice = true,
                    notice =
                        "You have not had anything in a while and your body has opinions about it. Everything is harder than it should be and everyone is more irritating than they are.",
                };
            }
            return new IntoxicantAdvance { state = advanced };
        }

        /// <summary>What dependence costs while there is nothing in somebody, so a caller can ask "is somebody
        /// sick for it" without building an advance.</summary>
        public static int WithdrawalBite(
            IntoxicantCatalog c,
            IntoxicationState state
        ) =>
            !state.Intoxicated
            && state.dependence >= c.dependenceBites
            && state.momentsSinceLast >= 5
                ? FavourRules.Clamp(state.dependence / 20, 1, 5)
                : 0;

        /// <summary>How likely it is that somebody sees this on you right now: the item's own <c>visibility</c>
        /// and the impairment, brought down by crowd cover and brought up by an officer standing there.</summary>
        public static int NoticeChance(
            IntoxicantCatalog c,
            IntoxicationState state,
            bool officerPresent,
            int crowdCover
        )
        {
            if (!state.Intoxicated)
                return 0;
            IntoxicantItem item = c.Item(state.activeId);
            // An unknown activeId counts as unseeable. The cap keeps the chance at 96 at most.
            return item == null
                ? 0
                : FavourRules.Clamp(
                    item.visibility
                        // What the body is doing is visible.
                        + state.impairment / 4
                        + (officerPresent ? 18 : 0)
                        - crowdCover,
                    0,
                    96
                );
        }

        /// <summary>Seen under by staff. Filed with the use code, and every piece of paraphernalia held is
        /// taken away as well.</summary>
        public static IntoxicantOutcome Caught(
            IntoxicantCatalog c,
            IntoxicationState state,
            int day,
            string[] held = null
        )
        {
            // With nothing running, or an unknown id, item is null and the notice says "It".
            IntoxicantItem item = c.Item(state.activeId);
            ParaphernaliaItem[] tools = HeldParaphernalia(c, held);
            // Only caughtCount and log change. The dose keeps running and dependence is untouched.
            IntoxicationState next = state.Copy();
            next.caughtCount = state.caughtCount + 1;
            next.log = Log(
                c,
                state.log,
                "Day " + N(day) + ": caught using."
            );
            return new IntoxicantOutcome
            {
                applied = true,
                state = next,
                headline = "Staff saw it on you",
                notice =
                    "You were walking wrong and an officer stopped you. "
                    + (item?.name ?? "It")
                    + " is a 100-series offence, and that finding follows you into every classification review and every program you were signed up for."
                    + (
                        tools.Length == 0
                            ? ""
                            : " They searched you and took your "
                                + string.Join(" and ", tools.Select(t => t.name.ToLowerInvariant()))
                                + "."
                    ),
                heatDelta = c.foundHeat,
                shotCode = c.useCode,
                confiscated = tools.Select(t => t.id).ToArray(),
            };
        }

        /// <summary>How likely a search is to find a tool somebody is carrying. An officer present makes it
        /// likelier; cover makes it less likely.</summary>
        public static int FoundChance(
            IntoxicantCatalog c,
            ParaphernaliaItem tool,
            bool officerPresent,
            int crowdCover
        ) => FavourRules.Clamp(tool.detectionRisk * 2 + (officerPresent ? 12 : 0) - crowdCover, 0, 40);

        /// <summary>Pure roll, separate from <see cref="FoundChance"/> so the same tool can roll differently in
        /// two rooms in one moment without the odds themselves changing.</summary>
        public static int FoundRoll(int tick, int index, int roomNameLength)
        {
            // C# % keeps the sign of the left side, so a negative tick, index or overflowing
            // product gives a negative remainder. The next line shifts that into 0..99.
            int roll = ((tick * 53) + (index * 29) + (roomNameLength * 7)) % 100;
            return roll < 0 ? roll + 100 : roll;
        }

        /// <summary>Found with a tool, whether or not anything was in them - filed with the possession code.</summary>
        public static IntoxicantOutcome Found(
            IntoxicantCatalog c,
            IntoxicationState state,
            ParaphernaliaItem tool,
            int day
        )
        {
            IntoxicationState next = state.Copy();
            next.log = Log(
                c,
                state.log,
                "Day " + N(day) + ": found with a " + tool.name.ToLowerInvariant() + "."
            );
            return new IntoxicantOutcome
            {
                applied = true,
                state = next,
                headline = "Staff found it on you",
                notice =
                    "An officer found your "
                    + tool.name.ToLowerInvariant()
                    + " and took it. Paraphernalia is a 100-series finding on its own - possession, code 113 - whether or not anything was in you.",
                heatDelta = c.foundHeat,
                shotCode = c.possessionCode,
                confiscated = new[] { tool.id },
            };
        }

        /// <summary>A one-line summary of where somebody is with it.</summary>
        public static string Summary(IntoxicantCatalog c, IntoxicationState state)
        {
            if (state.Intoxicated)
            {
                return (c.Item(state.activeId)?.name ?? "Something")
                    + " running, "
                    + N(state.momentsLeft)
                    + " moments left";
            }
            // Going without is checked before plain dependence, so a dependent person who is past
            // five moments shows the stronger line.
            if (state.dependence >= c.dependenceBites && state.momentsSinceLast >= 5)
                return "Going without, and feeling it";
            return state.dependence >= c.dependenceBites ? "Dependence " + N(state.dependence)
            : state.timesUsed <= 0 ? "Clean"
            : N(state.timesUsed) + " times used";
        }
    }
}

/*
 * Holds a serialized catalog of searchable items, room fixtures, property rules, contraband routes
 * and weapon recipes, and answers lookups against it. Validate checks the whole catalog against a
 * GameplayCatalog and also clears the fixture-key cache, so it belongs before the lookups, which
 * assume the arrays it checks are present. Item provenance flows from Record, which keeps a
 * bounded per-item history of origins, to Origin, which reads the latest entry back. RuleFor,
 * IsLegitimate, DaysUntilContraband and ProvenanceNotice then judge that origin for a given day.
 * PropertyWorld holds the mutable per-player state, including those origins, and PropertyOutcome
 * bundles it with other career state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class PropertyCatalog
    {
        public static readonly string[] FixtureKinds = { "DOOR", "TABLE", "BUNK", "COUNTER", "BENCH", "SHELF", "DESK", "BED", "EQUIPMENT", "BARRIER" };
        public static readonly string[] RiskLabels = { "MODERATE ATTENTION", "HIGH ATTENTION", "VERY HIGH ATTENTION", "EXTREME ATTENTION" };
        public int schemaVersion;
        public int segregationLockMinutes;
        public string sourceVersion;
        public string contentDigest;
        public SourceDigest[] sources;
        public string[] searchableItemIds;
        public string[] weaponComponentIds;
        public string[] segregationRangeIds;
        public WeaponRecipe[] recipes;
        public PropertyRoomFixtures[] roomFixtures;
        public UnmodifiedHomeRooms[] unmodifiedHomeRooms;
        public PropertyRule[] propertyRules;
        public string currentRuleId;
        public ContrabandRoute[] routes;
        public string takenInsideRouteId;
        public string madeInsideRouteId;
        public int maxItemOrigins;
        [NonSerialized] private HashSet<string> fixtureKeys;

        public PropertyOrigin[] Record(PropertyOrigin[] origins, PropertyOrigin origin)
        {
            // Any earlier entry for the same item is dropped, along with null entries, so each
            // item keeps one origin and the newest one sits at the end.
            PropertyOrigin[] next = (origins ?? Array.Empty<PropertyOrigin>()).Where(o => o != null && o.itemId != origin.itemId).Append(origin).ToArray();
            // Trims from the front to keep the newest maxItemOrigins entries. With a limit of 3,
            // recording d onto [a,b,c] gives [a,b,c,d], and skipping 1 leaves [b,c,d].
            return next.Length <= maxItemOrigins ? next : next.Skip(next.Length - maxItemOrigins).ToArray();
        }

        public string OriginNotice(PropertyOrigin origin)
        {
            // A null origin and a routeId that matches no route both fall back to the
            // unknown-source message.
            ContrabandRoute route = origin == null ? null : routes.FirstOrDefault(r => r.id == origin.routeId);
            return route == null ? "Source unknown, which is where most of them end up." : "Traced to " + route.name.ToLowerInvariant() + " on day " + origin.day + ", screened at " + route.screenedAtRoomId + ".";
        }

        public PropertyRule Rule(string id) { return propertyRules.FirstOrDefault(r => r.id == id); }

        public PropertyOrigin Origin(PropertyOrigin[] origins, string itemId)
        {
            // Takes the last match, which Record leaves as the latest origin for that item.
            return origins?.LastOrDefault(o => o != null && o.itemId == itemId);
        }

        /// <summary>
        /// An item listed in no rule falls under the current rule, so IsLegitimate returns true for
        /// it.
        /// </summary>
        public PropertyRule RuleFor(string itemId) { return propertyRules.FirstOrDefault(r => r.itemIds.Contains(itemId)) ?? Rule(currentRuleId); }

        public bool IsLegitimate(PropertyOrigin origin, string itemId, int today)
        {
            PropertyRule rule = RuleFor(itemId);
            switch (rule.shape)
            {
                case "CURRENT": return true;
                case "PROHIBITED": return false;
                // A permanent grandfather needs an origin recorded under this rule on or before
                // the withdrawal day, and it never expires.
                case "PERMANENT_GRANDFATHER": return origin != null && origin.ruleId == rule.id && origin.day <= rule.withdrawnDay;
                // Any other shape, which includes SUNSET_GRANDFATHER, also has to be checked
                // before the term ends. With withdrawnDay 10 and sunsetDay 5, an item acquired on
                // day 8 is legitimate through day 14 and not on day 15.
                default: return origin != null && origin.ruleId == rule.id && origin.day <= rule.withdrawnDay && today < rule.withdrawnDay + rule.sunsetDay;
            }
        }

        public int DaysUntilContraband(PropertyOrigin origin, string itemId, int today)
        {
            PropertyRule rule = RuleFor(itemId);
            // Returns -1 unless the rule is a sunset grandfather and the origin was recorded under
            // it. Otherwise it counts down to zero and never goes below: with withdrawnDay 10,
            // sunsetDay 5 and today 12, it gives 3.
            return rule.shape == "SUNSET_GRANDFATHER" && origin != null && origin.ruleId == rule.id ? Math.Max(0, rule.withdrawnDay + rule.sunsetDay - today) : -1;
        }

        public string ProvenanceNotice(PropertyOrigin origin, string itemId, int today)
        {
            PropertyRule rule = RuleFor(itemId);
            int days = DaysUntilContraband(origin, itemId, today);
            if (rule.shape == "CURRENT") return "On the current property list. Nothing to write.";
            if (rule.shape == "PROHIBITED") return "Prohibited whatever the receipt says. Seized.";
            // This branch is reached for every item that is not legitimate, except one whose term
            // ran out after a qualifying acquisition, which falls through to the day-count message below.
            if (!IsLegitimate(origin, itemId, today) && (days != 0 || origin.day > rule.withdrawnDay)) return rule.label + (origin == null ? ", and there is no acquisition record for it. Without the record it is not property, it is contraband." : ", and its acquisition record does not meet the grandfather terms. It is contraband.");
            if (days == 0) return "The grandfather term ran out. Legal when it was bought and subject to seizure now.";
            // A positive count can only get here for a legitimate item, because a positive count
            // on an illegitimate item already returned from the branch above.
            if (days > 0) return "Grandfathered property with " + days + " days left on the term. Legal today.";
            // This is reached only for a legitimate permanent grandfather, because the day count
            // is then -1.
            return "Grandfathered property, permanently exempt. Legal, and nothing is broken until it is sharpened.";
        }

        /// <summary>
        /// Items that are not unmodified objects can be searched for in every room, while
        /// unmodified objects turn up only in their listed home rooms.
        /// </summary>
        public string[] SearchableIn(GameplayCatalog game, string roomId) { return searchableItemIds.Where(id => game.worldRules.Item(id).category != "Unmodified Object" || BelongsIn(id, roomId)).ToArray(); }

        /// <summary>
        /// Returns false when the item has no home-room entry or when the home-room list is
        /// missing.
        /// </summary>
        public bool BelongsIn(string itemId, string roomId) { return unmodifiedHomeRooms?.FirstOrDefault(h => h.itemId == itemId)?.roomIds?.Contains(roomId) == true; }

        /// <summary>
        /// Multiplies as long so large minute counts do not overflow int. Validate requires 60
        /// minutes, which gives 3,600,000 ms.
        /// </summary>
        public long SegregationLockMillis { get { return segregationLockMinutes * 60000L; } }

        public WeaponRecipe Recipe(string id)
        {
            return recipes.FirstOrDefault(r => r.id == id);
        }

        public PropertyFixture[] Fixtures(string roomId)
        {
            // An unknown room, or a missing fixture table, yields an empty array rather than null.
            return roomFixtures?.FirstOrDefault(r => r.roomId == roomId)?.fixtures ?? Array.Empty<PropertyFixture>();
        }

        public PropertyFixture Fixture(string roomId, string fixtureId)
        {
            return Fixtures(roomId).FirstOrDefault(f => f.id == fixtureId);
        }

        public static string FixtureKey(string roomId, string fixtureId)
        {
            // Validate limits fixture ids to letters, digits, underscore and hyphen, so the
            // fixture part of a key never contains a colon.
            return roomId + "::" + fixtureId;
        }

        static bool CleanId(string id)
        {
            // Accepts 1 to 64 ASCII letters, digits, underscores or hyphens, and rejects null.
            return id != null && id.Length >= 1 && id.Length <= 64 && id.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-');
        }

        public bool KnownFixtureKey(string key)
        {
            // Builds the ordinal set of every room and fixture key the first time it is used and
            // caches it. The field is not serialized, and Validate resets it, so a reloaded
            // catalog rebuilds the set. A null key is looked up as the empty string.
            return (fixtureKeys ??= new HashSet<string>(roomFixtures.SelectMany(r => r.fixtures.Select(f => FixtureKey(r.roomId, f.id))), StringComparer.Ordinal)).Contains(key ?? "");
        }

        public void Validate(GameplayCatalog game)
        {
            fixtureKeys = null;
            // Every rule is folded into one condition, and any failure throws the same exception.
            // It requires exactly 7 sources with distinct paths and 64-character hashes. It
            // requires one fixture table per game room, with distinct room ids, fixture ids unique
            // within each room, and a 60-minute lock. The current rule must have the CURRENT
            // shape, each item may appear in at most one property rule, and a sunset grandfather
            // must have a nonzero sunset. It requires exactly 27 weapon components and 2
            // segregation rooms. It requires exactly 122 recipes, each taking 1 to 3 distinct
            // components, with a risk from 4 to 10.
            if (schemaVersion != 1 || sourceVersion != game.sourceVersion || contentDigest?.Length != 64
                || sources?.Length != 7 || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) || sources.Select(s => s.path).Distinct().Count() != 7
                || roomFixtures == null || roomFixtures.Length != game.rooms.Length
                || roomFixtures.Any(r => r == null || game.Room(r.roomId) == null || r.fixtures == null || r.fixtures.Length == 0 || r.fixtures.Any(f => f == null || !CleanId(f.id) || string.IsNullOrEmpty(f.label) || f.label.Length > 64 || PropertyRules.KotlinTrim(f.label) != f.label
                   || !FixtureKinds.Contains(f.kind) || !Text(f.searchPrompt) || !Text(f.possibleFinds) || !Text(f.tamperPrompt) || !RiskLabels.Contains(f.riskLabel)) || r.fixtures.Select(f => f.id).Distinct().Count() != r.fixtures.Length)
                || roomFixtures.Select(r => r.roomId).Distinct().Count() != roomFixtures.Length || segregationLockMinutes != 60
                || searchableItemIds == null || searchableItemIds.Length == 0
                || searchableItemIds.Distinct().Count() != searchableItemIds.Length || searchableItemIds.Any(id => game.worldRules.Item(id) == null || id == "improvised-edge" || game.worldRules.Item(id).category == "Crafted Weapon")
                || routes == null || routes.Length == 0 || routes.Any(r => r == null || string.IsNullOrWhiteSpace(r.id) || string.IsNullOrWhiteSpace(r.name) || game.Room(r.screenedAtRoomId) == null)
                || routes.Select(r => r.id).Distinct().Count() != routes.Length || routes.All(r => r.id != takenInsideRouteId) || routes.All(r => r.id != madeInsideRouteId) || maxItemOrigins < 1
                || propertyRules == null || propertyRules.Length == 0 || string.IsNullOrWhiteSpace(currentRuleId) || Rule(currentRuleId)?.shape != "CURRENT"
                || propertyRules.Any(r => r == null || string.IsNullOrWhiteSpace(r.id) || string.IsNullOrWhiteSpace(r.label) || !PropertyRule.Shapes.Contains(r.shape) || r.itemIds == null || r.itemIds.Distinct().Count() != r.itemIds.Length || r.withdrawnDay < 0 || r.sunsetDay < 0 || r.shape == "SUNSET_GRANDFATHER" && r.sunsetDay == 0)
                || propertyRules.Select(r => r.id).Distinct().Count() != propertyRules.Length || propertyRules.SelectMany(r => r.itemIds).Distinct().Count() != propertyRules.Sum(r => r.itemIds.Length)
                || unmodifiedHomeRooms == null || unmodifiedHomeRooms.Any(h => h == null || game.worldRules.Item(h.itemId)?.category != "Unmodified Object" || h.roomIds == null || h.roomIds.Length == 0
                    || h.roomIds.Distinct().Count() != h.roomIds.Length || h.roomIds.Any(id => game.Room(id) == null)) || unmodifiedHomeRooms.Select(h => h.itemId).Distinct().Count() != unmodifiedHomeRooms.Length
                || searchableItemIds.Any(id => game.worldRules.Item(id).category == "Unmodified Object" && unmodifiedHomeRooms.All(h => h.itemId != id))
                || weaponComponentIds == null || weaponComponentIds.Length != 27 || weaponComponentIds.Distinct().Count() != 27 || weaponComponentIds.Any(id => game.worldRules.Item(id) == null)
                || segregationRangeIds == null || segregationRangeIds.Length != 2 || segregationRangeIds.Any(id => game.Room(id) == null)
                || recipes == null || recipes.Length != 122 || recipes.Select(r => r.id).Distinct().Count() != 122 || recipes.Any(r => r == null || string.IsNullOrWhiteSpace(r.name)
                    || game.worldRules.Item(r.outputItemId)?.category != "Crafted Weapon" || r.requiredItemIds == null || r.requiredItemIds.Length is < 1 or > 3 || r.requiredItemIds.Distinct().Count() != r.requiredItemIds.Length
                    || r.requiredItemIds.Any(id => !weaponComponentIds.Contains(id)) || r.attentionRisk is < 4 or > 10 || r.durationMinutes < 1))
                throw new ArgumentException("Unsupported property catalog");
        }

        /// <summary>
        /// Requires non-blank text of at most 240 characters. The method is internal, so other
        /// gameplay classes can reuse the same limit.
        /// </summary>
        internal static bool Text(string v) { return !string.IsNullOrWhiteSpace(v) && v.Length <= 240; }
    }

    [Serializable]
    public sealed class PropertyWorld
    {
        public string locationId;
        public int searches;
        public int fixtureInspections;
        public int fixtureTampering;
        public int segregationTurns;
        public int hospitalVisits;
        public int recoveryTurns;
        public int actionSequence;
        public long segregationReleaseAtMillis;
        public string equippedItemId = "";
        public string segregationReturnLocationId = "";
        public string pendingCameraReviewRoomId = "";
        public string pendingCameraReviewDetail = "";
        public string notice = "";
        public string[] inventoryItemIds = Array.Empty<string>();
        public string[] searchedFixtureKeys = Array.Empty<string>();
        public string[] tamperedFixtureKeys = Array.Empty<string>();
        public PropertyOrigin[] itemOrigins = Array.Empty<PropertyOrigin>();
        public int pendingCameraReviewSequence = -1;
        public RoomSimulationState roomSimulation = new RoomSimulationState();

        public PropertyWorld Copy()
        {
            // MemberwiseClone already copies the counters and the strings, which are immutable.
            // The arrays, the room simulation and each origin are copied separately so that
            // changing the copy leaves this instance untouched.
            PropertyWorld copy = (PropertyWorld)MemberwiseClone();
            copy.inventoryItemIds = (string[])inventoryItemIds.Clone();
            copy.searchedFixtureKeys = (string[])searchedFixtureKeys.Clone();
            copy.tamperedFixtureKeys = (string[])tamperedFixtureKeys.Clone();
            copy.roomSimulation = roomSimulation.Copy();
            copy.itemOrigins = itemOrigins.Select(o => o?.Copy()).ToArray();
            return copy;
        }
    }

    [Serializable]
    public sealed class PropertyOutcome
    {
        public PropertyWorld world;
        public CareerMeters stats;
        public ShiftProgress progress;
        public CareerVitals vitals;
        public string notice;
    }
}

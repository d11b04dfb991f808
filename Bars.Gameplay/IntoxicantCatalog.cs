using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>The non-medical intoxicants the game knows about, the tools they are taken with, and the fixed
    /// numbers the rules read.</summary>
    [Serializable]
    public sealed class IntoxicantCatalog
    {
        public int schemaVersion;

        /// <summary>Price of one coffee, used to put a price in coffees.</summary>
        public int coffeePrice;

        /// <summary>Dependence at which tolerance and withdrawal start to show.</summary>
        public int dependenceBites;
        public int obvious;

        /// <summary>How many log entries are kept.</summary>
        public int logKept;
        public int foundHeat;

        /// <summary>Code filed when somebody is seen under.</summary>
        public int useCode;

        /// <summary>Code filed when paraphernalia is found.</summary>
        public int possessionCode;
        public string sourceVersion;
        public string contentDigest;
        public string brewedProductId;
        public string paraphernaliaCategory;
        public SourceDigest[] sources;
        public IntoxicantType[] types;
        public IntoxicantItem[] items;
        public ParaphernaliaItem[] paraphernalia;

        /// <summary>
        /// Returns null for an unknown id, and callers use ?. on it.
        /// </summary>
        public IntoxicantItem Item(string id) => items.FirstOrDefault(i => i.id == id);

        public ParaphernaliaItem Tool(string id) => paraphernalia.FirstOrDefault(t => t.id == id);

        public IntoxicantType Type(string id) => types.FirstOrDefault(t => t.id == id);

        public void Validate(GameplayCatalog game)
        {
            string[] kindKeys = new[]
            {
                "ALCOHOL",
                "PILL",
                "POWDER",
                "TREATED_PAPER",
                "SYRINGE",
                "PIPE",
            };
            // Every field is pinned to one accepted value or shape, and any mismatch throws. The
            // || chains rely on short-circuiting: Type(...) == null is tested before
            // .paraphernalia is read.
            bool shaped = schemaVersion == 2
                && sourceVersion == game.sourceVersion
                && contentDigest?.Length == 64
                && sources?.Length == 1
                && !sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64)
                && coffeePrice == 34
                && dependenceBites == 30
                && obvious == 45
                && logKept == 30
                && foundHeat == 12
                && useCode == 112
                && possessionCode == 113
                && brewedProductId == "hooch-pouch"
                && paraphernaliaCategory == "Paraphernalia"
                && types != null
                && items != null
                && paraphernalia != null
                // Six kinds, in this order: the first four are taken, the last two are what they are taken with.
                && types.Select(t => t?.id).SequenceEqual(kindKeys)
                && !types.Any(t => !HasText(t.label) || !HasText(t.singular) || t.paraphernalia != (t.id == "SYRINGE" || t.id == "PIPE"))
                && items.Select(i => i?.id).Concat(paraphernalia.Select(t => t?.id)).Distinct(StringComparer.Ordinal).Count()
                    == items.Length + paraphernalia.Length
                && !items.Any(i =>
                    !HasText(i.id)
                    || !HasText(i.name)
                    || !HasText(i.description)
                    || !HasText(i.subType)
                    || Type(i.kind) == null
                    // A substance is never of a paraphernalia kind.
                    || Type(i.kind).paraphernalia
                    || i.kindLabel != Type(i.kind).label
                    || i.price <= 0
                    || i.duration <= 0
                    || i.heat < 0
                    || i.visibility < 0
                    || i.impairment < 0
                    || i.hookStrength < 0
                    || i.needs == null
                    || i.needs.Any(n => Type(n) == null || !Type(n).paraphernalia)
                    || i.needs.Distinct(StringComparer.Ordinal).Count() != i.needs.Length
                    || (i.brewed && i.kind != "ALCOHOL")
                )
                && !paraphernalia.Any(t =>
                    !HasText(t.id)
                    || !HasText(t.name)
                    || !HasText(t.description)
                    || !HasText(t.routeId)
                    || Type(t.kind) == null
                    // A tool is always of a paraphernalia kind.
                    || !Type(t.kind).paraphernalia
                    || t.kindLabel != Type(t.kind).label
                    || (t.make != "HOMEMADE" && t.make != "MANUFACTURED")
                    || !HasText(t.makeLabel)
                    || t.price <= 0
                    || t.heat < 0
                    || t.detectionRisk < 0
                    || t.detectionRisk > 10
                    || t.useHealthDelta <= 0
                )
                // Each substance kind has at least two items, and each paraphernalia kind exactly one homemade
                // and one manufactured tool.
                && !kindKeys.Take(4).Any(k => items.Count(i => i.kind == k) < 2)
                && !kindKeys
                    .Skip(4)
                    .Any(k =>
                        !paraphernalia
                            .Where(t => t.kind == k)
                            .Select(t => t.make)
                            .OrderBy(m => m, StringComparer.Ordinal)
                            .SequenceEqual(new[] { "HOMEMADE", "MANUFACTURED" })
                    )
                && items.Count(i => i.brewed) == 1;
            if (!shaped)
                throw new ArgumentException("Unsupported intoxicant catalog");
        }

        internal static bool HasText(string value) => !string.IsNullOrWhiteSpace(value);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class MaterialHardness
    {
        public string material;
        public int hardness;
    }

    [Serializable]
    public sealed class WorldObject
    {
        public string id;
        public string label;
        public string material;
        public int massKg;
        public int breakability;
        public string yield;
        public string salvageItemId;
        public bool carriable;
        public bool concealable;
        public bool stealable;
        public string contrabandClass;
        public string group;

        /// <summary>
        /// An object is unbreakable only when its breakability equals int.MaxValue exactly.
        /// </summary>
        public bool Unbreakable { get { return breakability == int.MaxValue; } }
    }

    [Serializable]
    public sealed class ObjectCatalog
    {
        public int schemaVersion;
        public SourceDigest source;
        public int bareHandsHardness;
        public MaterialHardness[] hardness;
        public WorldObject[] objects;

        /// <summary>
        /// Materials and labels are matched trimmed and in lower case, so " Steel" and "steel" are
        /// the same key. Null reads as empty.
        /// </summary>
        static string Key(string value) { return (value ?? "").Trim().ToLowerInvariant(); }

        Dictionary<string, int> hardnessByMaterial;
        Dictionary<string, WorldObject> byId;
        Dictionary<string, WorldObject> byLabel;

        public int? Hardness(string material)
        {
            // The table is built on first use and kept. If a material is listed twice, the first
            // entry wins. Refusals reports such duplicates.
            if (hardnessByMaterial == null)
                hardnessByMaterial = (hardness ?? new MaterialHardness[0])
                    .GroupBy(h => Key(h.material))
                    .ToDictionary(g => g.Key, g => g.First().hardness, StringComparer.Ordinal);
            int h;
            return hardnessByMaterial.TryGetValue(Key(material), out h) ? (int?)h : null;
        }

        public WorldObject Object(string id)
        {
            // Ids are matched exactly, without the trimming and lower-casing applied to labels and
            // materials.
            if (byId == null)
                byId = (objects ?? new WorldObject[0])
                    .Where(o => o.id != null)
                    .GroupBy(o => o.id)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            WorldObject o;
            // A null id returns null without a lookup, because Dictionary.TryGetValue throws on a
            // null key.
            return id != null && byId.TryGetValue(id, out o) ? o : null;
        }

        public WorldObject ForFixtureLabel(string label)
        {
            // If two objects share a label, the first one wins. Refusals reports the clash.
            if (byLabel == null)
                byLabel = (objects ?? new WorldObject[0])
                    .GroupBy(o => Key(o.label))
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            WorldObject o;
            return byLabel.TryGetValue(Key(label), out o) ? o : null;
        }

        public IEnumerable<WorldObject> Implements { get { return (objects ?? new WorldObject[0]).Where(o => o.carriable); } }
    }

    /// <summary>One recorded event on an object: its kind, who caused it, and the marks it left.</summary>
    [Serializable]
    public sealed class DamageMark
    {
        public string kind;
        public string actor;
        public int marks;
    }

    public sealed class StandingDamage
    {
        public int damage;
        public string[] strikers;
    }

    /// <summary>
    /// Breaking things, by hand and with them.
    /// </summary>
    public static class ObjectRules
    {
        /// <summary>int.MaxValue marks a thing nothing here breaks.</summary>
        public const int UnbreakableMarks = int.MaxValue;

        public const string Blow = "blow";
        public const string Repair = "repair";
        public const int CarriableMassKg = 5;
        public const int ReferenceWeightKg = 82;
        public const int ReferenceMuscle = 50;
        public const int ReferenceConditioning = 0;
        public const int MinWeightKg = 45;
        public const int MaxWeightKg = 181;

        public static readonly string[] Yields =
        {
            "NONE", "TRADE", "MEDICAL",
            "ARMOUR", "WEAPON", "CONTRABAND",
            "INFORMATION",
        };

        /// <summary>Marks one blow leaves on the target: one, plus the hardness the blow is struck with less
        /// the target's hardness, plus a bonus for a heavy implement. Zero where the target's material has no
        /// hardness, where the implement is not carriable, or where what strikes is softer than the target.
        /// <paramref name="implement"/> is null for a bare-handed blow.</summary>
        public static int MarksPerBlow(ObjectCatalog catalog, WorldObject target, WorldObject implement)
        {
            // Checking the target's hardness first means every later call to
            // catalog.Hardness(target.material) has a value, so the .Value on line 138 cannot
            // fail.
            if (catalog.Hardness(target != null ? target.material : null) == null)
                return 0;
            if (implement != null && !implement.carriable)
                return 0;
            int? hit = implement == null ? catalog.bareHandsHardness : catalog.Hardness(implement.material);
            if (hit == null || hit < catalog.Hardness(target.material))
                return 0;
            // Contact bonus by implement mass: 10 kg or more adds 2, 2 to 9 kg adds 1, lighter
            // adds 0. A bare hand never gets a bonus.
            int contact = implement == null ? 0 : implement.massKg >= 10 ? 2 : implement.massKg >= 2 ? 1 : 0;
            // With bare-hands hardness 3 against hardness 2, one blow leaves 1 + 1 + 0 = 2 marks.
            // A 12 kg implement of hardness 5 against hardness 2 leaves 1 + 3 + 2 = 6. Equal
            // hardness still leaves at least one mark.
            return 1 + (hit.Value - catalog.Hardness(target.material).Value) + contact;
        }
        /// <summary>Whether this blow would leave a mark at all.</summary>
        public static bool CanMark(ObjectCatalog catalog, WorldObject target, WorldObject implement)
        {
            return MarksPerBlow(catalog, target, implement) > 0;
        }

        /// <summary>How many blows until the mark-count reaches breakability, rounding up. Null where the thing
        /// cannot be broken or the blow leaves no mark.</summary>
        public static int? BlowsToBreak(ObjectCatalog catalog, WorldObject target, WorldObject implement)
        {
            if (target == null || target.Unbreakable)
                return null;
            int marks = MarksPerBlow(catalog, target, implement);
            // This is a ceiling division. Breakability 10 at 3 marks per blow gives (10 + 2) / 3 =
            // 4 blows.
            return marks <= 0 ? (int?)null : (target.breakability + marks - 1) / marks;
        }

        /// <summary>Whether the thing can be broken at all: either the bare hand or some implement of the
        /// catalog can mark it.</summary>
        public static bool Breakable(ObjectCatalog catalog, WorldObject target)
        {
            // The bare hand is tried first. Implements are tried only when it fails.
            return target != null && !target.Unbreakable
                && (CanMark(catalog, target, null) || catalog.Implements.Any(i => CanMark(catalog, target, i)));
        }

        /// <summary>The item the object leaves behind, or null where it names none.</summary>
        public static string Salvage(WorldObject target)
        {
            // A salvage id made only of white space counts as none.
            return !string.IsNullOrWhiteSpace(target != null ? target.salvageItemId : null) ? target.salvageItemId : null;
        }

        /// <summary>Whether the recorded marks have reached the break point. A thing with no break point is
        /// never broken.</summary>
        public static bool Broken(WorldObject target, int marks)
        {
            // A breakability of zero or less counts as broken as soon as the marks reach it, even
            // with no marks at all.
            return target != null && !target.Unbreakable && marks >= target.breakability;
        }

        /// <summary>Whether an inspection finds the damage: there are marks, and the thing is either broken or
        /// cannot conceal them.</summary>
        public static bool InspectionFinds(WorldObject target, int marks)
        {
            // Marks must be positive before target is read, so a call with zero marks never
            // touches the object.
            return marks > 0 && (Broken(target, marks) || !target.concealable);
        }

        /// <summary>Of the carried items, the one that leaves the most marks per blow on the target, and where
        /// equal, the heaviest. Null where none of the items is a carriable object of the catalog.</summary>
        public static WorldObject BestImplement(ObjectCatalog catalog, IEnumerable<string> itemIds, WorldObject against)
        {
            WorldObject best = null;
            // Starting at -1 lets an item that scores 0 still be chosen, so a carriable item that
            // cannot mark the target is returned rather than null.
            long score = -1;
            foreach (string id in itemIds ?? Enumerable.Empty<string>())
            {
                WorldObject o = catalog.Object(id);
                if (o == null || !o.carriable) continue;
                // Marks dominate the score and mass only separates equal marks, as long as masses
                // stay under 100 kg. Because the comparison is strict, the first of two items with
                // the same score is kept.
                long s = MarksPerBlow(catalog, against, o) * 100L + o.massKg;
                if (s > score) { best = o; score = s; }
            }
            return best;
        }

        /// <summary>The blow's force as a percentage of the reference person's, rounded half up to the nearest
        /// whole percent.</summary>
        public static int BlowForcePercent(double? weightKg, double? muscle, double? conditioning)
        {
            double mass = Clamp(weightKg, MinWeightKg, MaxWeightKg, ReferenceWeightKg);
            double vigor = Clamp(muscle, 0d, 100d, ReferenceMuscle) / 100d;
            // Conditioning multiplies force by between 1 and 3. At 100 it triples.
            double win = 1d + 2d * Clamp(conditioning, 0d, 100d, ReferenceConditioning) / 100d;
            // With the reference constants this is 82 × 0.5 × 1 = 41, so the reference person
            // scores exactly 100.
            double referenceContribution = ReferenceWeightKg
                * (ReferenceMuscle / 100d) * (1d + 2d * ReferenceConditioning / 100d);
            // At 100 kg, muscle 50 and conditioning 0, the result is 100 × 100 × 0.5 × 1 / 41 =
            // 121.95, which rounds to 122.
            return (int)RoundHalfUp(100d * mass * vigor * win / referenceContribution);
        }

        /// <summary>One blow's worth — MarksPerBlow scaled by the person's own force. Zero where the implement
        /// cannot mark the target.</summary>
        public static int BlowMarks(ObjectCatalog catalog, WorldObject target, WorldObject implement,
                                    double? weightKg, double? muscle, double? conditioning)
        {
            return ScaledMarks(MarksPerBlow(catalog, target, implement), BlowForcePercent(weightKg, muscle, conditioning));
        }

        /// <summary>The implement's marks scaled by the force percentage, rounded half up, at least one where
        /// the implement marks at all, zero otherwise.</summary>
        public static int ScaledMarks(int implementMarks, int forcePercent)
        {
            // Three marks at 122% gives 3.66, which rounds to 4. One mark at 30% gives 0.3, which
            // rounds to 0 and is raised to 1, so a weak person still marks whatever the implement
            // can mark.
            return implementMarks <= 0 ? 0 : Math.Max(1, (int)RoundHalfUp(implementMarks * forcePercent / 100d));
        }

        /// <summary>The damage standing from a sequence of records: a repair clears everything before it;
        /// each blow adds its marks (a negative count adds one) and names its striker once.</summary>
        public static StandingDamage Standing(IEnumerable<DamageMark> records)
        {
            int standing = 0;
            List<string> blames = new List<string>();
            foreach (DamageMark record in records ?? Enumerable.Empty<DamageMark>())
            {
                if (record == null) continue;
                // A repair drops the blame list as well as the count, so only strikers since the
                // last repair are named.
                if (record.kind == Repair) { standing = 0; blames.Clear(); continue; }
                if (record.kind != Blow) continue;
                // A negative count still counts as one mark, so a recorded blow never lowers the
                // damage.
                standing += record.marks < 0 ? 1 : record.marks;
                // Blame keeps first-strike order and lists each actor once. Records with no actor
                // add marks but name no one.
                if (!string.IsNullOrEmpty(record.actor) && !blames.Contains(record.actor)) blames.Add(record.actor);
            }
            return new StandingDamage { damage = standing, strikers = blames.ToArray() };
        }

        public static List<string> Refusals(ObjectCatalog catalog)
        {
            List<string> bad = new List<string>();
            if (catalog == null || catalog.objects == null || catalog.objects.Length == 0 || catalog.hardness == null)
                bad.Add("the catalog carries no objects or no hardness table");
            else
            {
                if (catalog.bareHandsHardness < 1) bad.Add("the bare hand has no hardness");
                // This uses the same trimmed, lower-case key as Hardness, so what is reported here
                // matches what a lookup would collapse.
                foreach (var g in catalog.hardness.GroupBy(h => (h.material ?? "").Trim().ToLowerInvariant()).Where(g => g.Count() > 1))
                    bad.Add("the material " + g.Key + " is listed twice");
                foreach (var g in catalog.objects.GroupBy(o => o.id).Where(g => g.Count() > 1))
                    bad.Add("the id " + g.Key + " is used twice");
                foreach (var g in catalog.objects.GroupBy(o => (o.label ?? "").Trim().ToLowerInvariant()).Where(g => g.Count() > 1))
                    bad.Add("the label " + g.Key + " names two objects, so a fixture's label would not name one");
                foreach (WorldObject o in catalog.objects)
                {
                    if (string.IsNullOrWhiteSpace(o.id) || string.IsNullOrWhiteSpace(o.label)) bad.Add("an object has no id or no label");
                    if (catalog.Hardness(o.material) == null) bad.Add(o.id + ": " + o.material + " has no hardness");
                    if (o.breakability <= 0) bad.Add(o.id + ": breakability is a count of marks");
                    if (!Yields.Contains(o.yield)) bad.Add(o.id + ": the yield " + o.yield + " is not one of the seven");
                    bool breakable = ObjectRules.Breakable(catalog, o);
                    // A breakable object must name both a yield other than NONE and a salvage
                    // item.
                    if (breakable && (o.yield == "NONE" || Salvage(o) == null)) bad.Add(o.id + ": breaks and leaves nothing behind");
                    // An object that can never be broken must have yield NONE and no salvage item,
                    // since nothing could release them.
                    if (!breakable && (o.yield != "NONE" || Salvage(o) != null)) bad.Add(o.id + ": claims a yield it can never be broken for");
                    if (Salvage(o) != null && (catalog.Object(o.salvageItemId) == null || catalog.Object(o.salvageItemId).carriable != true))
                        bad.Add(o.id + ": leaves " + o.salvageItemId + ", which is not a carriable object of the catalog");
                    // This holds carriable things to the 5 kg limit. That also keeps every
                    // implement's contact bonus at 1 or less.
                    if (o.carriable && o.massKg > CarriableMassKg) bad.Add(o.id + ": is carried away at " + o.massKg + " kg");
                    if (!string.IsNullOrWhiteSpace(o.contrabandClass) && !o.carriable) bad.Add(o.id + ": a bolted-down thing is not contraband");
                }
            }
            return bad;
        }

        static double Clamp(double? value, double low, double high, double fallback)
        {
            // A missing, NaN or infinite input falls back to the reference value instead of being
            // clamped.
            return !value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value)
                ? fallback : Math.Min(high, Math.Max(low, value.Value));
        }

        /// <summary>Rounds half up.</summary>
        static double RoundHalfUp(double value)
        {
            double floor = Math.Floor(value);
            // Halves round toward positive infinity: 2.5 becomes 3 and -2.5 becomes -2.
            return value - floor >= 0.5 ? floor + 1d : floor;
        }
    }
}

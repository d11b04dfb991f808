/*
 * Holds the world item catalog and the deterministic rules for cell assignment and two
 * serving-line actions. StableHash turns a seed plus context into a non-negative number, so cell
 * picks and the fruit roll repeat exactly for the same inputs. The serving-line actions start from
 * a copy of the caller's inventory, stats, progress and vitals. They write their changes into the
 * ServingLineOutcome they return, along with a notice.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable] public sealed class WorldItem
    {
        public string id;
        public string name;
        public string category;
        public string description;
        public int combatPower;
        public int tradeValue;
        public int detectionRisk;
        public int space;
    }

    [Serializable] public sealed class WorldCatalog
    {
        public int schemaVersion;
        public int chowPushupStamina;
        public string sourceVersion;
        public string contentDigest;
        public SourceDigest[] sources;
        public WorldItem[] items;

        public WorldItem Item(string id) => items.FirstOrDefault(i => i.id == id);

        /// <summary>
        /// Throws unless the catalog has exactly this shape: schema 1, a 64-character digest, 217
        /// items with unique non-empty ids, space 1..3 and non-negative trade value, pushup stamina
        /// 9, and the tray fruit item. Items is null-checked before any lookup runs.
        /// </summary>
        public void Validate() {
            if (schemaVersion != 1 || contentDigest?.Length != 64 ||
                items == null || items.Length != 217 ||
                chowPushupStamina != 9 ||
                items.Any(i => i == null || string.IsNullOrEmpty(i.id) ||
                               i.space < 1 ||
                               i.space > 3 ||
                               i.tradeValue < 0) ||
                items.Select(i => i.id).Distinct().Count() != items.Length ||
                Item(WorldRules.TrayFruit) == null)
                throw new ArgumentException("Unsupported world catalog");
        }
    }

    public sealed class ServingLineOutcome
    {
        public string[] inventoryItemIds;
        public int actionSequence;
        public CareerMeters stats;
        public ShiftProgress progress;
        public CareerVitals vitals;
        public string notice;
    }

    public static class WorldRules
    {
        public const string TrayFruit = "stolen-fruit-portion";

        /// <summary>
        /// Xor-then-multiply over each UTF-16 char. Unchecked lets the product wrap, and masking
        /// with long.MaxValue clears the sign bit at each step, so the result is never negative and
        /// % count is a valid index.
        /// </summary>
        public static long StableHash(string value) {
            unchecked {
                long hash = 2166136261;
                foreach (char c in value) { hash = (hash ^ c) * 16777619 & long.MaxValue; }
                return hash;
            }
        }

        /// <summary>
        /// The same seed and name always give the same cell, but reordering the housing rooms in
        /// the catalog changes the pick; no housing returns an empty string.
        /// </summary>
        public static string AssignCell(GameplayCatalog catalog, string seed, string name) {
            var cells = catalog.rooms.Where(r => r.type == "housing").ToArray();
            return cells.Length == 0 ? ""
                : cells[StableHash(seed + "|" + name + "|home-cell") % cells.Length].id;
        }

        public static string ReassignCell(GameplayCatalog catalog, string seed, string currentId,
                                          long moveSeed) {
            var current = catalog.Room(currentId);
            var cells = catalog.rooms.Where(r => r.type == "housing" && r.id != currentId).ToArray();
            // With no other housing the resident stays put. Cells in a different zone are
            // preferred when any exist, and moveSeed lets repeated moves land differently.
            if (cells.Length == 0) return currentId;
            var different = cells.Where(r => r.zoneId != current?.zoneId).ToArray();
            var pool = different.Length == 0 ? cells : different;
            return pool[StableHash(seed + "|" + currentId + "|cell-move|" + moveSeed) % pool.Length].id;
        }

        /// <summary>
        /// Inventory, progress and vitals (restrictions included) are rebuilt as new objects, and
        /// stats comes from stats.Copy().
        /// </summary>
        static ServingLineOutcome Copy(string[] inventory, int sequence, CareerMeters stats,
                                       ShiftProgress progress, CareerVitals vitals) => new ServingLineOutcome {
            inventoryItemIds = (string[])inventory.Clone(),
            actionSequence = sequence,
            stats = stats.Copy(),
            progress = new ShiftProgress { xp = progress.xp, commissaryCredits = progress.commissaryCredits, decisions = progress.decisions },
            vitals = new CareerVitals { health = vitals.health, stamina = vitals.stamina, discipline = vitals.discipline, condition = vitals.condition, restrictions = (string[])vitals.restrictions.Clone() }
        };

        public static ServingLineOutcome Pushups(WorldCatalog catalog, string[] inventory, int sequence,
                                                 CareerMeters stats, ShiftProgress progress,
                                                 CareerVitals vitals) {
            var next = Copy(inventory, sequence, stats, progress, vitals);
            // With too little stamina, the copy comes back unchanged apart from a notice; the cost
            // comes from the catalog, 9 in a validated one.
            if (vitals.stamina < catalog.chowPushupStamina) {
                next.notice = "You do not have the " + catalog.chowPushupStamina + " stamina left to drop and do a set.";
            } else {
                next.stats.resolve = Math.Min(99, next.stats.resolve + 1);
                // Checked makes an xp overflow throw instead of wrapping. Stamina drops by the
                // cost and the vitals are renormalized for role Inmate.
                next.progress.xp = checked(next.progress.xp + 2);
                next.vitals = ShiftRules.NormalizeVitals("Inmate", vitals.health,
                    vitals.stamina - catalog.chowPushupStamina, vitals.discipline);
                next.notice = "You dropped and did a set against the wall while the line moved. It burned " + catalog.chowPushupStamina + " stamina, the tray is still yours, and the calories go back where they came from.";
            }
            return next;
        }

        public static ServingLineOutcome HideFruit(string[] inventory, int sequence, CareerMeters stats,
                                                   ShiftProgress progress, CareerVitals vitals,
                                                   string seed) {
            var next = Copy(inventory, sequence, stats, progress, vitals);
            // Carrying fruit already blocks a second. Otherwise hash buckets 0 to 17 of 100 mean
            // the server saw it: heat rises by 1 up to 99 and no fruit is added. The roll depends
            // on seed and sequence, so repeating at the same sequence repeats the result.
            if (inventory.Contains(TrayFruit))
                next.notice = "You already have fruit off a tray hidden on you.";
            else if (WorldRules.StableHash(seed + "|" + sequence + "|hide-fruit") % 100 < 18) {
                next.stats.heat = Math.Min(99, next.stats.heat + 1);
                next.notice = "A server watched you palm the fruit and said so out loud. It went back on the tray and the officer at the door heard the whole thing.";
            } else {
                next.inventoryItemIds = inventory.Concat(new[] { TrayFruit }).ToArray();
                next.progress.xp = checked(next.progress.xp + 2);
                next.notice = "You slid the fruit off the tray and into your sleeve while the line moved. It is contraband the moment you carry it out of the hall, and it is worth keeping anyway.";
            }
            return next;
        }

        /// <summary>
        /// By default health rises by 8 and discipline falls by 1. Stamina gains 35 but ends no
        /// higher than the ceiling held to 0..100, so stamina 80 with a ceiling of 50 becomes 50.
        /// </summary>
        public static CareerVitals Recover(string role, CareerVitals vitals, int healthRecovery = 8, int staminaCeiling = 100)
            => ShiftRules.NormalizeVitals(role, vitals.health + healthRecovery,
                Math.Min(Math.Clamp(staminaCeiling, 0, 100), vitals.stamina + 35),
                vitals.discipline - 1);
    }
}

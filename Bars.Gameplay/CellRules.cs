/*
 * Seats residents in housing cells and tracks what sharing a cell does to them. Tiers picks the
 * housing tier rooms from the gameplay catalog, and CellCatalog.Validate pins every tuning number
 * and requires exactly those tiers. Deal turns a hashed SeatingOrder into CellSeat records whose
 * cells are named by CellId strings of the form room#cell, which SplitCellId parses back.
 * ApplyOverrides layers per-resident exceptions on a copy of a deal, and Reassign picks a new cell
 * for a transfer. Drift, KnowledgeCap, Normalize and Summary work from day counts, clamping their
 * inputs to the catalog's limits first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    // The institution's housing cells: two tiers per housing zone, two beds
    // per cell.
    [Serializable]
    public sealed class CellCatalog
    {
        /// <summary>
        /// Validate checks each number below against one fixed value, so changing the data alone
        /// fails validation; CellRules reads them from here instead of hard-coding them.
        /// </summary>
        public int schemaVersion;
        public int beds, cellsPerTier;
        public int housingBlockCapacity, settlingDays;
        public int tensionThreshold, affinityCeiling, trustCeiling;
        public int affinityDaysPerPoint, trustDaysPerPoint, tensionDaysPerPoint, maxDaysWith;
        public int maxRecordDays, maxCellIdLength, maxResidentIdLength;
        public string sourceVersion;
        /// <summary>
        /// gameplayDigest must equal the gameplay catalog's contentDigest, binding this catalog to
        /// that exact gameplay catalog; contentDigest only has to be 64 characters long.
        /// </summary>
        public string contentDigest, gameplayDigest;
        public string[] tierIds;
        public SourceDigest[] sources;

        /// <summary>
        /// Throws ArgumentException if any check fails, without saying which. cellsPerTier is
        /// derived from capacity: (250 / 2 + 2 - 1) / 2 = 126 / 2 = 63, and tierIds must list the
        /// same eight room ids, in the same order, as Tiers returns.
        /// </summary>
        public void Validate(GameplayCatalog game)
        {
            if (schemaVersion != 1 || sourceVersion != game.sourceVersion ||
                contentDigest?.Length != 64 || gameplayDigest != game.contentDigest ||
                sources?.Length != 3 || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) ||
                sources.Select(s => s.path).Distinct().Count() != 3 ||
                beds != 2 || housingBlockCapacity != 250 || cellsPerTier != (housingBlockCapacity / 2 + beds - 1) / beds ||
                settlingDays != 4 || tensionThreshold != 5 || affinityCeiling != 6 || trustCeiling != 5 ||
                affinityDaysPerPoint != 3 || trustDaysPerPoint != 4 || tensionDaysPerPoint != 4 || maxDaysWith != 64 ||
                maxRecordDays != 100_000 || maxCellIdLength != 96 || maxResidentIdLength != 64 ||
                tierIds == null || tierIds.Length != 8 ||
                !tierIds.SequenceEqual(CellRules.Tiers(game)))
                throw new ArgumentException("Unsupported or unbound cell catalog");
        }
    }

    [Serializable]
    public sealed class CellSeat
    {
        public string id;          // a character id, or the player's own id
        public string room;
        public string cellId;
        /// <summary>
        /// cell counts from 1 up to cellsPerTier; bunk counts from 0 and stays below beds.
        /// </summary>
        public int cell, bunk;

        public CellSeat Copy() { return (CellSeat)MemberwiseClone(); }
    }

    // One explicit exception to the original deal, stored independently
    // of every resident's cell.
    [Serializable]
    public sealed class CellOverride
    {
        public string id;
        public string cellId;
    }

    [Serializable]
    public sealed class ResidentDays
    {
        public string residentId;
        public int days;

        public ResidentDays Copy() { return (ResidentDays)MemberwiseClone(); }
    }

    [Serializable]
    public sealed class CellmateRecord
    {
        public string cellId = "";
        public int bunk, sinceDay;
        public ResidentDays[] daysWith = Array.Empty<ResidentDays>();

        public CellmateRecord Copy()
        {
            // Each ResidentDays entry is copied too, so editing the copy's entries leaves this
            // record's untouched.
            return new CellmateRecord
            {
                cellId = cellId, bunk = bunk, sinceDay = sinceDay,
                daysWith = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(daysWith, d => d.Copy()))
            };
        }
    }

    [Serializable]
    public sealed class CohabitationDrift
    {
        /// <summary>
        /// affinity, trust and tension are amounts to add, not new values; encounters is the number
        /// of days past settling that produced them.
        /// </summary>
        public int affinity, trust, tension, encounters;
    }

    public static class CellRules
    {
        static readonly string[] TierSpaces = { "Lower Tier", "Upper Tier" };

        static int Clamp(int value, int low, int high) { return Math.Max(low, Math.Min(high, value)); }
        static string Take(string value, int length) { return (value ?? "").Length <= length ? value ?? "" : value.Substring(0, length); }

        public static string[] Tiers(GameplayCatalog game)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(game.rooms, r => r.zoneId.EndsWith("housing", StringComparison.Ordinal) && System.Linq.Enumerable.Contains(TierSpaces, r.shortName)),
                r => r.id));
        }

        public static int CellCount(GameplayCatalog game, CellCatalog c) { return Tiers(game).Length * c.cellsPerTier; }

        public static string[] SeatingOrder(string worldId, IEnumerable<string> ids)
        {
            var unique = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in ids ?? System.Linq.Enumerable.Empty<string>())
                if (!string.IsNullOrEmpty(id) && seen.Add(id)) unique.Add(id);
            // Sorts by the key PopulationRules.StableHash gives for worldId|cell-seat|id, then by
            // id ordinally; ids are unique after the filter above, so the input order never
            // decides the result.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(unique, id =>
                        new { id, key = PopulationRules.StableHash(worldId + "|cell-seat|" + id) }), e => e.key),
                    e => e.id, StringComparer.Ordinal),
                e => e.id));
        }

        public static CellSeat[] Deal(CellCatalog c, string[] tiers, string worldId, IEnumerable<string> ids)
        {
            var order = SeatingOrder(worldId, ids);
            // With no tiers there is nowhere to seat anyone, and the modulo below would divide by
            // zero.
            if (tiers.Length == 0) return Array.Empty<CellSeat>();
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(order, (id, index) =>
            {
                // Fills one cell per beds residents, then moves through tiers in runs of
                // cellsPerTier cells. With 2 beds and 63 cells per tier, index 130 gives cellIndex
                // 65, tier 65 / 63 = 1, cell 65 % 63 + 1 = 3, bunk 0. Past the last tier the
                // modulo wraps back to the first, so extra residents land in cells already dealt.
                var cellIndex = index / c.beds;
                var tier = tiers[(cellIndex / c.cellsPerTier) % tiers.Length];
                var cell = (cellIndex % c.cellsPerTier) + 1;
                return new CellSeat { id = id, room = tier, cell = cell, bunk = index % c.beds, cellId = CellId(c, tier, cell) };
            }));
        }

        /// <summary>
        /// Out-of-range cells are clamped, so with 63 cells per tier cell 0 becomes #1 and cell 70
        /// becomes #63; invariant culture keeps the digits parseable by SplitCellId.
        /// </summary>
        public static string CellId(CellCatalog c, string room, int cell) { return room + "#" + Clamp(cell, 1, c.cellsPerTier).ToString(System.Globalization.CultureInfo.InvariantCulture); }

        public static bool SplitCellId(CellCatalog c, string cellId, out string room, out int cell)
        {
            room = ""; cell = 0;
            if (cellId == null) return false;
            var i = cellId.LastIndexOf('#');
            // Splits at the last #, so a room id may itself contain #, and a # at index 0 fails.
            // NumberStyles.None accepts digits only, with no sign or spaces, and the cell must lie
            // in 1..cellsPerTier; "tier#12" gives room tier and cell 12.
            if (i <= 0 || !int.TryParse(cellId.Substring(i + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed) || parsed < 1 || parsed > c.cellsPerTier) return false;
            room = cellId.Substring(0, i);
            cell = parsed;
            return true;
        }

        public static string[] CellmatesOf(CellSeat[] seats, string id)
        {
            var own = System.Linq.Enumerable.FirstOrDefault(seats, s => s.id == id);
            if (own == null) return Array.Empty<string>();
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(seats, s => s.id != id && s.cellId == own.cellId), s => s.id));
        }

        // A transfer moves you to a tier in another housing zone whenever
        // there is one.
        public static string Reassign(CellCatalog c, GameplayCatalog game, string worldId, string residentId, string currentCellId, string seed)
        {
            // An unparsable cell id or an unknown room leaves currentZone empty, and then every
            // tier counts as elsewhere.
            var currentZone = SplitCellId(c, currentCellId, out var room, out _) ? game.Room(room)?.zoneId ?? "" : "";
            var elsewhere = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(c.tierIds, id => game.Room(id)?.zoneId != currentZone));
            // Only when every tier is in the zone they're leaving is there
            // nowhere else; then any tier will do.
            var pool = elsewhere.Length == 0 ? c.tierIds : elsewhere;
            if (pool.Length == 0) return currentCellId;
            var hash = PopulationRules.StableHash(worldId + "|" + residentId + "|cell-move|" + seed);
            // The hash picks the tier by remainder and the cell from the quotient: a hash of 1000
            // over six tiers gives pool[1000 % 6] = pool[4] and cell (166 % 63) + 1 = 41. An empty
            // tier list leaves the resident where they are.
            return CellId(c, pool[hash % (uint)pool.Length], (int)((hash / (uint)pool.Length) % (uint)c.cellsPerTier) + 1);
        }

        public static CellSeat[] ApplyOverrides(CellCatalog c, CellSeat[] seats, CellOverride[] overrides)
        {
            var result = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(seats, s => s.Copy()));
            if (overrides == null) return result.ToArray();
            foreach (var o in overrides)
            {
                // Works on copies, so the caller's seats stay as they were. Null overrides and
                // unparsable cell ids are skipped, an override for an unseated id adds a seat, and
                // a later override for the same id wins.
                if (o == null || !SplitCellId(c, o.cellId, out var room, out var cell)) continue;
                var existing = result.FindIndex(s => s.id == o.id);
                var replacement = new CellSeat { id = o.id, room = room, cell = cell, bunk = existing < 0 ? 0 : result[existing].bunk, cellId = o.cellId };
                if (existing < 0) result.Add(replacement); else result[existing] = replacement;
            }
            var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal); var keys = new List<string>();
            foreach (var seat in result)
            {
                if (!groups.TryGetValue(seat.cellId, out var ids)) { ids = new List<string>(); groups[seat.cellId] = ids; keys.Add(seat.cellId); }
                ids.Add(seat.id);
            }
            foreach (var key in keys)
            {
                // Bunks are renumbered per cell after all moves, in ordinal id order rather than
                // dealt order: ids b and a become a in bunk 0 and b in bunk 1. Anyone past the
                // beds count also gets bunk beds - 1.
                var ids = groups[key].Select(v => v).OrderBy(v => v, StringComparer.Ordinal).ToArray();
                for (var bunk = 0; bunk < ids.Length; bunk++)
                {
                    var index = result.FindIndex(s => s.id == ids[bunk]);
                    var corrected = result[index].Copy(); corrected.bunk = Math.Min(bunk, c.beds - 1); result[index] = corrected;
                }
            }
            return result.ToArray();
        }

        public static CohabitationDrift Drift(CellCatalog c, int affinity, int trust, int tension, int days)
        {
            // Encounters are days past settling: with 4 settling days, 20 days gives 16 encounters
            // and 4 or fewer give none.
            var encounters = Math.Max(0, Clamp(days, 0, c.maxRecordDays) - c.settlingDays);
            var drift = new CohabitationDrift();
            if (encounters <= 0) return drift;
            tension = Clamp(tension, 0, 10); affinity = Clamp(affinity, -10, 10); trust = Clamp(trust, -10, 10);
            drift.encounters = encounters;
            // A tense pair only grows more tense and loses affinity: tension 7, affinity 2 and 16
            // encounters give tension +min(3, 16 / 4) = +3 and affinity -min(12, 16 / 5) = -3,
            // never taking tension above 10 or affinity below -10; trust stays 0.
            if (tension >= c.tensionThreshold)
            {
                drift.tension = Math.Min(10 - tension, encounters / c.tensionDaysPerPoint);
                drift.affinity = -Math.Min(Math.Max(0, affinity + 10), encounters / 5);
                return drift;
            }
            // Otherwise affinity and trust climb toward targets that grow with encounters up to
            // their ceilings: 16 encounters give targets min(6, 5) = 5 and min(5, 4) = 4, so
            // affinity 2 and trust 5 yield +3 and 0. Values at or above target never drop.
            var affinityTarget = Math.Min(c.affinityCeiling, encounters / c.affinityDaysPerPoint);
            var trustTarget = Math.Min(c.trustCeiling, encounters / c.trustDaysPerPoint);
            drift.affinity = Math.Max(0, affinityTarget - affinity);
            drift.trust = Math.Max(0, trustTarget - trust);
            return drift;
        }

        public static int KnowledgeCap(CellCatalog c, int days, int maximum)
        {
            var encounters = Math.Max(0, Clamp(days, 0, c.maxRecordDays) - c.settlingDays);
            // Nothing is known before settling; afterwards the cap starts at 4 and grows by one
            // per 7 encounters, limited by maximum clamped to 0..100: 16 encounters and maximum 10
            // give min(10, 4 + 2) = 6.
            return encounters <= 0 ? 0 : Math.Min(Clamp(maximum, 0, 100), 4 + encounters / 7);
        }

        public static CellmateRecord Normalize(CellCatalog c, CellmateRecord raw)
        {
            var fresh = raw ?? new CellmateRecord();
            var entries = new List<ResidentDays>();
            // Only the first maxDaysWith entries are read; a null entry becomes an empty id with 0
            // days, and a later entry whose truncated id matches an earlier one replaces it in
            // place.
            foreach (var item in System.Linq.Enumerable.Take(fresh.daysWith ?? Array.Empty<ResidentDays>(), c.maxDaysWith))
            {
                var entry = new ResidentDays { residentId = Take(item != null ? item.residentId : null, c.maxResidentIdLength), days = Clamp(item != null ? item.days : 0, 0, c.maxRecordDays) };
                var existing = entries.FindIndex(v => v.residentId == entry.residentId);
                if (existing < 0) entries.Add(entry); else entries[existing] = entry;
            }
            return new CellmateRecord { cellId = Take(fresh.cellId, c.maxCellIdLength), bunk = Clamp(fresh.bunk, 0, c.beds - 1), sinceDay = Clamp(fresh.sinceDay, 0, c.maxRecordDays), daysWith = entries.ToArray() };
        }

        public static string Summary(CellCatalog c, CellmateRecord record, string mateKey)
        {
            var normalized = Normalize(c, record);
            if (!SplitCellId(c, normalized.cellId, out _, out var cell)) return "No cell assignment on record.";
            // Any bunk other than 0 reads as the upper bunk; only the cell number is shown, not
            // the room.
            var bunk = normalized.bunk == 0 ? "lower bunk" : "upper bunk";
            if (string.IsNullOrEmpty(mateKey)) return "Cell " + cell + ", " + bunk + ", to yourself for now.";
            var days = System.Linq.Enumerable.FirstOrDefault(normalized.daysWith, d => d.residentId == mateKey)?.days ?? 0;
            if (days <= 0) return "Cell " + cell + ", " + bunk + ", newly celled with somebody.";
            return "Cell " + cell + ", " + bunk + ", " + days + " day" + (days == 1 ? "" : "s") + " in with your cellmate.";
        }
    }
}

/*
 * Builds a deterministic offline roster of 999 generated residents around the player and adjusts
 * it for facility operations. Generate scales the month's zone counts to 1000 with ScaleZones and
 * removes one unit for the player. It then shuffles the zone slots, picks names, rooms and jobs by
 * stable hashes of the seed, and attaches cached personas. ApplyOperations can then be run over
 * the result to relocate residents or rewrite their status during an active operation.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay;

public sealed class OfflinePopulationRules
{
    private readonly GameplayCatalog rooms; private readonly PopulationCatalog catalog;
    private readonly PersonaCatalog personas;
    private readonly System.Collections.Generic.Dictionary<(string, string, string), NpcPersona> personaCache = [];
    private readonly object personaGate = new();
    /// <summary>
    /// The population and persona catalogs are validated before any field is stored, so a bad
    /// catalog throws here rather than during generation.
    /// </summary>
    public OfflinePopulationRules(GameplayCatalog rooms, PopulationCatalog catalog, PersonaCatalog personas) { catalog.Validate(); personas.Validate(); this.rooms = rooms; this.catalog = catalog; this.personas = personas; }
    private static long Hash(string text) => WorldRules.StableHash(text);
    /// <summary>
    /// Remainder that is never negative, for hashes that can be negative: Mod(-7, 5) gives -2 + 5 =
    /// 3.
    /// </summary>
    private static int Mod(long value, int count) { var m = value % count; return (int)(m < 0 ? m + count : m); }
    /// <summary>
    /// Weather is matched as a case-insensitive substring. A missing temperature counts as 55°F, so
    /// only a known reading of 10°F or lower closes the yard.
    /// </summary>
    public static bool YardClosed(int? temperatureF, string classification) { string c = (classification ?? "").ToLowerInvariant(); return c.Contains("storm") || c.Contains("thunder") || temperatureF.GetValueOrDefault(55) <= 10; }
    /// <summary>
    /// Any room type not listed, including "movement", maps to the movement zone.
    /// </summary>
    public static string ZoneFor(RoomDefinition room) => room.type switch { "housing" => "housing", "program" or "work" => "programs", "recreation" => "recreation", "service" => "services", "medical" => "medical", "social" => "visitation", "official" => "administration", _ => "movement" };
    /// <summary>
    /// Apportions the zone counts to exactly 1000 with the largest-remainder method. Negative
    /// counts count as zero, and only the first zone with a given id is kept.
    /// </summary>
    public static PopulationZone[] ScaleZones(PopulationZone[] source, bool yardClosed)
    {
        PopulationZone[] zones = [.. source.Where(z => !string.IsNullOrWhiteSpace(z.id)).GroupBy(z => z.id).Select(g => g.First())];
        // With no usable zones, or all counts zero, the whole 1000 goes to housing, or to the
        // first zone if there is no housing.
        if (zones.Length == 0) return [new PopulationZone { id = "housing", count = 1000 }];
        long total = zones.Sum(z => (long)Math.Max(0, z.count));
        if (total <= 0)
        {
            int selected = Array.FindIndex(zones, z => z.id == "housing"); if (selected < 0) selected = 0;
            return [.. zones.Select((z, i) => new PopulationZone { id = z.id, label = z.label, count = i == selected ? 1000 : 0 })];
        }
        var shares = zones.Select((z, index) => new { z.id, z.label, index, numerator = (long)Math.Max(0, z.count) * 1000L }).ToArray();
        // Each zone first gets its floor share. For counts 1,1,1 each floor is 333, which sums to
        // 999 and leaves one unit. All three remainders are equal, so the first zone by index ends
        // with 334.
        int remainder = 1000 - shares.Sum(a => (int)(a.numerator / total));
        // Largest remainder wins; index order breaks the remaining ties deterministically.
        string[] extraIds = [.. shares.OrderByDescending(a => a.numerator % total).ThenBy(a => a.index).Take(remainder).Select(a => a.id)];
        var scaled = shares.Select(a => new PopulationZone { id = a.id, label = a.label, count = (int)(a.numerator / total) + (extraIds.Contains(a.id) ? 1 : 0) }).ToList();
        // With the yard closed, the recreation share is folded into housing. Recreation stays in
        // the result with count 0 only if it had a share, and a zero-count recreation zone is
        // dropped.
        if (yardClosed)
        {
            var recreation = scaled.FirstOrDefault(z => z.id == "recreation");
            if (recreation != null)
            {
                scaled.Remove(recreation);
                if (recreation.count > 0)
                {
                    var housing = scaled.FirstOrDefault(z => z.id == "housing"); scaled.Add(new PopulationZone { id = "recreation", label = recreation.label, count = 0 });
                    if (housing == null) scaled.Add(new PopulationZone { id = "housing", count = recreation.count }); else housing.count += recreation.count;
                }
            }
        }
        return [.. scaled];
    }
    /// <summary>
    /// The cache is shared, so every lookup and insert runs under one lock.
    /// </summary>
    private NpcPersona Persona(string seed, string id, string role) { lock (personaGate) return CachedPersona(seed, id, role); }
    private NpcPersona CachedPersona(string seed, string id, string role)
    {
        // The same seed, id and role always return the same persona instance until the cache is
        // cleared.
        var key = (seed, id, role); if (personaCache.TryGetValue(key, out var existing)) return existing;
        // Weighted toward the prison working-age band without adding a second catalog.
        string[] ages = ["YOUNG_ADULT", "ADULT", "ADULT", "MIDDLE_AGED", "OLDER_ADULT"];
        var persona = PersonaRules.Generate(personas, new PersonaRequest
        {
            seed = PersonaRules.Hash(seed), @namespace = "bars-or-badge/offline-population", npcKey = id,
            ageBand = ages[Mod(PersonaRules.Hash(seed + "|age|" + id), ages.Length)],
            roleTags = role == "Officer" ? ["officer", "correctional-staff"] : ["inmate", "incarcerated-resident"]
        });
        // The cache is bounded by clearing it whole once it holds 2048 entries, rather than
        // evicting single entries.
        if (personaCache.Count >= 2048) personaCache.Clear(); personaCache.Add(key, persona); return persona;
    }
    /// <summary>
    /// Does nothing unless the operation is active. Otherwise each resident takes the first
    /// matching rule: relocate everyone, relocate from affected rooms, secure recall, shelter in
    /// place, or a generic sheltered status.
    /// </summary>
    public void ApplyOperations(string seed, OfflinePopulationResident[] residents, OperationStatus operation, System.Collections.Generic.ISet<string>? connectedIds = null)
    {
        if (!operation.Active) return;
        // Recall targets are open housing, medical, official and service rooms other than staging.
        // They are sorted ordinally so the hashed index picks the same room on every run.
        var emergencyTargets = rooms.rooms.Where(r => r.id != "movement-emergency-staging" && new[] { "housing", "medical", "official", "service" }.Contains(r.type)
            && !operation.closedRoomTypes.Contains(r.type) && !operation.closedRoomIds.Contains(r.id)).Select(r => r.id).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        bool sourceRules = operation.relocateFromRoomTypes.Length != 0 || operation.relocateFromRoomIds.Length != 0;
        foreach (var resident in residents)
        {
            var room = rooms.Room(resident.locationId);
            if (operation.relocateAll)
            {
                resident.locationId = "movement-emergency-staging"; resident.status = "accounted for at Emergency Staging • " + operation.phase.ToLowerInvariant();
            }
            else if (operation.relocateFromRoomTypes.Contains(room.type) || operation.relocateFromRoomIds.Contains(room.id))
            {
                resident.locationId = "movement-emergency-staging"; resident.status = "relocated from the affected area and accounted for at Emergency Staging";
            }
            else if (operation.movementMode == "SECURE_RECALL" && (connectedIds == null || !connectedIds.Contains(resident.id)) && emergencyTargets.Length > 0)
            {
                // The target depends on seed, event type and slot, so a resident is recalled to
                // the same room for the same event.
                resident.locationId = emergencyTargets[Hash(seed + "|secure-recall|" + operation.eventType + "|" + resident.slot) % emergencyTargets.Length];
                resident.status = (resident.role == "Officer" ? "posted to an essential emergency duty area" : "accounted for in an assigned secure area") + " • " + operation.phase.ToLowerInvariant() + " • " + resident.status;
            }
            else if (operation.movementMode == "SHELTER_IN_PLACE")
                resident.status = "sheltering in the assigned interior area • " + operation.phase.ToLowerInvariant();
            else if (sourceRules) resident.status = "sheltered outside the affected area • " + operation.phase.ToLowerInvariant();
        }
    }

    /// <summary>
    /// Throws on an empty seed, an unknown role, an unknown player room or a month with no single
    /// matching season.
    /// </summary>
    public OfflinePopulationResident[] Generate(string seed, string playerRole, int month, string playerLocationId, int movementStep)
    {
        if (string.IsNullOrEmpty(seed) || playerRole is not "Officer" and not "Inmate" || rooms.Room(playerLocationId) == null) throw new ArgumentException("Invalid offline population request");
        var season = catalog.seasons.Single(s => s.month == month);
        var scaledZones = ScaleZones(season.zones, false);
        // One deterministic unit is the current player's body. They are removed from the
        // generated roster rather than rendered twice in the same room.
        var playerZone = scaledZones.FirstOrDefault(z => z.id == ZoneFor(rooms.Room(playerLocationId)));
        // The player occupies one unit of their room's zone, so that zone gives up one generated
        // resident.
        if (playerZone != null) playerZone.count = Math.Max(0, playerZone.count - 1);
        // The pool is exactly 999 zone labels, one per generated slot. It is truncated or padded
        // with housing.
        var localPool = season.zones.SelectMany(z => System.Linq.Enumerable.Repeat(z.id, scaledZones.FirstOrDefault(t => t.id == z.id)?.count ?? 0)).Take(999).ToList();
        while (localPool.Count < 999) localPool.Add("housing");
        string step = movementStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The shuffle key includes the movement step, so advancing the step reshuffles zones and
        // rooms while names, jobs and personas stay fixed per slot.
        string[] shuffled = localPool.Select((zone, index) => new { zone, index }).OrderBy(z => Hash(seed + "|movement:" + step + "|zone|" + z.index + "|" + z.zone)).Select(z => z.zone).ToArray();
        // The player's slot is excluded, so the Select index runs 0 to 998 and lines up with the
        // shuffled pool.
        int playerSlot = playerRole == "Officer" ? 21 : 1;
        return [.. Enumerable.Range(1, 1000).Where(slot => slot != playerSlot).Select((slot, index) =>
        {
            string role = PopulationRules.RoleForSlot(slot); string zone = shuffled[index];
            // Slots step the name offset by 37 across all first/last combinations. With 10 first
            // and 20 last names, offset 57 gives first name 7 and last name 5.
            int nameOffset = Mod(Hash(seed + "|name-order") + slot * 37L, catalog.firstNames.Length * catalog.lastNames.Length);
            var middle = catalog.middleInitials[(int)(Hash(seed + "|middle|" + slot) % catalog.middleInitials.Length)];
            string display = catalog.firstNames[nameOffset % catalog.firstNames.Length] + " " + middle + ". " + catalog.lastNames[(nameOffset / catalog.firstNames.Length) % catalog.lastNames.Length];
            // The movement zone takes only rooms whose type is literally "movement", not every
            // room that ZoneFor sends to movement.
            var targets = rooms.rooms.Where(r => zone == "movement" ? r.type == "movement" : ZoneFor(r) == zone).ToArray();
            // The public map can evolve faster than the grouped population catalog.
            // Fall back to every room rather than rejecting a zone at runtime.
            if (targets.Length == 0) targets = rooms.rooms;
            var room = targets[(int)(Hash(seed + "|movement:" + step + "|room|" + slot + "|" + zone) % targets.Length)];
            var jobs = role == "Officer" ? catalog.officerOccupations : catalog.inmateOccupations; var occupation = jobs[(int)(Hash(seed + "|job|" + slot) % jobs.Length)];
            var id = "offline_" + slot.ToString("D3", CultureInfo.InvariantCulture); var persona = Persona(seed, id, role);
            return new OfflinePopulationResident {
                id = id,
                slot = slot,
                displayName = display,
                role = role,
                occupation = occupation,
                trait = persona.traits[0].title.ToLowerInvariant(),
                locationId = room.id,
                status = Status(season, zone, role, occupation),
                persona = persona,daysDown=20+(int)(Hash(seed+"|"+id+"|time-down")%1800)
            };
        })];
    }

    /// <summary>
    /// Status text comes from the zone alone, with the season's weather or label, or the
    /// occupation, filled in where relevant.
    /// </summary>
    private static string Status(PopulationSeason season, string zone, string role, string occupation) => zone switch
    {
        "medical" => role == "Officer" ? "covering Health Services movement" : "waiting on treatment or assigned as an orderly",
        "visitation" => "working through " + season.weatherClassification.ToLowerInvariant().Replace('_', ' ') + " visit conditions",
        "movement" => role == "Officer" ? "covering transport and controlled movement" : "waiting for the next controlled move",
        "recreation" => "using the available " + season.seasonLabel.ToLowerInvariant() + " recreation period",
        "administration" => "handling case, court, classification, or policy questions",
        "programs" => "reporting to " + occupation,
        "services" => "moving through food, mail, chapel, laundry, or commissary service",
        _ => "in housing while the institution schedule develops"
    };
}

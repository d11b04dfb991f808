/*
 * Holds the serialized base gameplay catalog (zones, rooms, job assignments, ranks, the level
 * curve and intake appearance choices) and a chain of rule catalogs attached after loading.
 * Validate checks the fixed counts, then checks that room links are two-way and connected, both
 * for the whole map and for each role's walkable rooms. Each Attach method validates its table,
 * checks that the previous stage's Has predicate is true and, for most stages, that sourceVersion
 * matches this catalog's, and only then stores it. Stages must therefore be attached in order:
 * career, routine, world, population, social, institution, room, health, person, and onward.
 * Lookup helpers then answer room, post, level and home-room queries.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay;

[System.Serializable]
public sealed class GameplayCatalog : IAppearancePalette
{
    /// <summary>
    /// contentDigest must be exactly 64 characters for Validate to accept the catalog.
    /// </summary>
    public int schemaVersion; public string sourceVersion, contentDigest; public SourceDigest[] sources;
    public ZoneDefinition[] zones; public RoomDefinition[] rooms; public AssignmentDefinition[] assignments;
    public RankDefinition[] officerRanks, inmateRanks; public WorkConsequence[] workConsequences;
    /// <summary>
    /// Validate requires exactly 50 entries, starting at 0 and strictly increasing; entry i is the
    /// XP needed for level i+1.
    /// </summary>
    public int[] levelThresholds;
    public StockModel[] stockModels;
    public string[] skinTones, hairColors, hairStyles;
    /// <summary>
    /// Deserialization does not fill the non-serialized fields; each one is set only by its Attach
    /// method, and a null field makes the matching Has predicate false.
    /// </summary>
    [System.NonSerialized] public ShiftCatalog shifts;
    [System.NonSerialized] public EventCatalog events;
    [System.NonSerialized] public RoutineCatalog routines;
    [System.NonSerialized] public WorldCatalog worldRules;
    [System.NonSerialized] public PopulationCatalog populationRules;
    [System.NonSerialized] public PersonaCatalog personas;
    [System.NonSerialized] public KnowledgeCatalog knowledge;
    [System.NonSerialized] public LifecycleCatalog lifecycle;
    [System.NonSerialized] public OfflinePopulationRules populationGenerator;
    [System.NonSerialized] public SocialCatalog social;
    [System.NonSerialized] public InstitutionCatalog institution;
    [System.NonSerialized] public RoomAuthorityCatalog roomAuthority;
    [System.NonSerialized] public RoomReactionCatalog roomReactions;
    [System.NonSerialized] public RoomGeometryCatalog roomGeometry;
    [System.NonSerialized] public RoomExposureCatalog roomExposure;
    [System.NonSerialized] public CombatMoveCatalog combatMoves;
    [System.NonSerialized] public ConditionCatalog conditions;
    [System.NonSerialized] public HealthCatalog health;
    [System.NonSerialized] public ConflictCatalog conflict;
    [System.NonSerialized] public DevelopmentCatalog development;
    [System.NonSerialized] public DisciplineCatalog discipline;
    [System.NonSerialized] public CellCatalog cells;
    [System.NonSerialized] public LongHorizonCatalog longHorizon;
    [System.NonSerialized] public CommissaryCatalog commissary;
    [System.NonSerialized] public OrganizationCatalog organization;
    [System.NonSerialized] public CrewDisciplineCatalog crewDiscipline;
    [System.NonSerialized] public CrewLeadershipCatalog crewLeadership;
    [System.NonSerialized] public StaffConductCatalog staffConduct;
    [System.NonSerialized] public PropertyCatalog property;
    [System.NonSerialized] public LifeCatalog life;
    [System.NonSerialized] public FavourCatalog favour;
    [System.NonSerialized] public YardCatalog yard;
    [System.NonSerialized] public FamilyCatalog family;
    [System.NonSerialized] public AppointmentCatalog appointments;
    [System.NonSerialized] public IntoxicantCatalog intoxicants;
    [System.NonSerialized] public KinshipCatalog kinship;
    [System.NonSerialized] public PregnancyCatalog pregnancy;
    [System.NonSerialized] public HobbyCraftCatalog hobbyCraft;
    [System.NonSerialized] public SideHustleCatalog sideHustle;
    [System.NonSerialized] public CosmeticsCatalog cosmetics;
    [System.NonSerialized] public InstitutionSoundCatalog sound;

    /// <summary>
    /// Exposes the intake arrays through the palette interface without copying them, so callers see
    /// the same arrays Validate checked.
    /// </summary>
    StockModel[] IAppearancePalette.StockModels => stockModels;
    string[] IAppearancePalette.SkinTones => skinTones;
    string[] IAppearancePalette.HairColors => hairColors;
    string[] IAppearancePalette.HairStyles => hairStyles;

    /// <summary>
    /// Number of cells that SegregationRange assigns to each range before moving to the next one.
    /// </summary>
    public const int SegregationRangeCells = 12;
    public bool HasRoomRules => HasInstitutionRules && roomAuthority != null && roomReactions != null && roomGeometry != null;
    /// <summary>
    /// Has no prerequisite gate. The table is validated against this catalog before it is stored,
    /// and a failing Validate leaves the old value in place.
    /// </summary>
    public void AttachRoomExposure(RoomExposureCatalog exposure) { exposure.Validate(this); roomExposure = exposure; }
    public void AttachRoomRules(RoomAuthorityCatalog authority, RoomReactionCatalog reactions, RoomGeometryCatalog geometry)
    {
        // Reactions and geometry are validated first because authority validation takes both of
        // them as inputs.
        reactions.Validate(); geometry.Validate(this); authority.Validate(this, reactions, geometry);
        // Of the three tables, only the reaction table's sourceVersion is compared with the
        // catalog's here.
        if (!HasInstitutionRules || reactions.sourceVersion != sourceVersion) throw new System.ArgumentException("Room authority requires complete matching institution and reaction rules");
        roomAuthority = authority; roomReactions = reactions; roomGeometry = geometry;
    }
    /// <summary>
    /// Returns null when no exposure table is attached, and otherwise whatever the table returns
    /// for the id.
    /// </summary>
    public RoomExposure Exposure(string roomId) => roomExposure?.Room(roomId);
    public void AttachCombatMoves(CombatMoveCatalog moves)
    {
        // An explicit check, so a missing table fails with ArgumentException instead of failing
        // inside Validate.
        if (moves == null) throw new System.ArgumentException("A room fight needs the combat move table");
        moves.Validate(); combatMoves = moves;
    }
    public bool HasHealthRules => HasRoomRules && conditions != null && health != null;
    public void AttachHealthRules(ConditionCatalog conditionRules, HealthCatalog healthRules)
    {
        conditionRules.Validate(); healthRules.Validate(conditionRules);
        // Each crowded-room name in the health rules must equal the shortName of some catalog
        // room. For example, a name that matches no room's shortName rejects the whole attach.
        if (!HasRoomRules || conditionRules.sourceVersion != sourceVersion
            || healthRules.crowdedRoomNames.Any(name => !rooms.Any(r => r.shortName == name)))
            throw new System.ArgumentException("Health rules require complete matching room rules and catalog rooms");
        conditions = conditionRules; health = healthRules;
    }
    public bool HasPersonRules => HasHealthRules && conflict != null && development != null && discipline != null;
    public void AttachPersonRules(ConflictCatalog conflictRules, DevelopmentCatalog developmentRules, DisciplineCatalog disciplineRules)
    {
        // All three tables are validated before the gate, so a table that fails its own checks
        // throws from its Validate even when health rules are missing.
        conflictRules.Validate(this); developmentRules.Validate(); disciplineRules.Validate();
        if (!HasHealthRules || developmentRules.sourceVersion != sourceVersion
            || disciplineRules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Person rules require complete matching health, conflict, development and discipline rules");
        conflict = conflictRules; development = developmentRules; discipline = disciplineRules;
    }
    public bool HasCellRules => HasPersonRules && cells != null;
    public void AttachCellRules(CellCatalog cellRules)
    {
        cellRules.Validate(this);
        if (!HasPersonRules) throw new System.ArgumentException("Cell rules require complete matching person rules");
        cells = cellRules;
    }
    public bool HasLongHorizonRules => HasCellRules && longHorizon != null;
    public void AttachLongHorizonRules(LongHorizonCatalog rules)
    {
        rules.Validate(this);
        if (!HasCellRules) throw new System.ArgumentException("Lifetime goals require complete matching cell rules");
        longHorizon = rules;
    }
    /// <summary>
    /// Commissary and organization hang off person rules directly, so unlike crew discipline they
    /// do not need cell or lifetime rules.
    /// </summary>
    public bool HasCommissaryRules => HasPersonRules && commissary != null;
    public void AttachCommissaryRules(CommissaryCatalog rules)
    {
        rules.Validate();
        if (!HasPersonRules || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Commissary property requires matching person rules");
        commissary = rules;
    }
    public bool HasOrganizationRules => HasPersonRules && organization != null;
    public void AttachOrganizationRules(OrganizationCatalog rules)
    {
        rules.Validate();
        if (!HasPersonRules || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Organizations require matching person rules");
        organization = rules;
    }
    public bool HasCrewDisciplineRules => HasLongHorizonRules && crewDiscipline != null;
    public void AttachCrewDisciplineRules(CrewDisciplineCatalog rules)
    {
        rules.Validate();
        if (!HasLongHorizonRules || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Crew standing requires complete matching lifetime rules");
        crewDiscipline = rules;
    }
    public bool HasCrewLeadershipRules => HasCrewDisciplineRules && crewLeadership != null;
    public void AttachCrewLeadershipRules(CrewLeadershipCatalog rules)
    {
        rules.Validate();
        if (!HasCrewDisciplineRules || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Crew command requires complete matching crew standing rules");
        crewLeadership = rules;
    }
    public bool HasStaffConductRules => HasCrewLeadershipRules && staffConduct != null;
    public void AttachStaffConductRules(StaffConductCatalog rules)
    {
        rules.Validate();
        if (!HasCrewLeadershipRules || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Staff conduct requires complete matching crew command rules");
        staffConduct = rules;
    }
    public bool HasPropertyRules => HasStaffConductRules && property != null;
    public void AttachPropertyRules(PropertyCatalog rules)
    {
        // From property onward, the gate and null check run before Validate, so a null table
        // throws ArgumentException here, not inside Validate.
        if (!HasStaffConductRules || rules == null
            || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Property rules require complete matching staff conduct rules");
        rules.Validate(this); property = rules;
    }
    public bool HasLifeRules => HasPropertyRules && life != null;
    public void AttachLifeRules(LifeCatalog rules)
    {
        if (!HasPropertyRules || rules == null
            || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Life rules require complete matching property rules");
        rules.Validate(this); life = rules;
    }
    public bool HasFavourRules => HasLifeRules && favour != null;
    public void AttachFavourRules(FavourCatalog rules)
    {
        if (!HasLifeRules || rules == null || rules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Favour rules require complete matching life rules");
        rules.Validate(this); favour = rules;
    }
    public bool HasYardRules => HasFavourRules && yard != null;
    public void AttachYardRules(YardCatalog rules)
    {
        if (!HasFavourRules || rules == null || rules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Yard rules require complete matching favour rules");
        rules.Validate(this);
        // Safe to read development here because HasFavourRules implies HasPersonRules. The yard's
        // conditioningCap must equal the cap of the development skill "CONDITIONING".
        if (development.Skill("CONDITIONING").cap != rules.conditioningCap) throw new System.ArgumentException("Yard rules require the development catalog's conditioning cap");
        yard = rules;
    }
    public bool HasFamilyRules => HasYardRules && family != null;
    public void AttachFamilyRules(FamilyCatalog rules)
    {
        if (!HasYardRules || rules == null || rules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Family rules require complete matching yard rules");
        rules.Validate(this); family = rules;
    }
    public bool HasAppointmentRules => HasFamilyRules && appointments != null;
    public void AttachAppointmentRules(AppointmentCatalog rules)
    {
        if (!HasFamilyRules || rules == null
            || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Appointment rules require complete matching family rules");
        rules.Validate(this);
        appointments = rules;
    }
    public bool HasIntoxicantRules => HasAppointmentRules && intoxicants != null;
    public void AttachIntoxicantRules(IntoxicantCatalog rules)
    {
        if (!HasAppointmentRules || rules == null
            || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Intoxicant rules require complete matching appointment rules");
        rules.Validate(this);
        intoxicants = rules;
    }
    public bool HasKinshipRules => HasIntoxicantRules && kinship != null;
    public void AttachKinshipRules(KinshipCatalog rules)
    {
        if (!HasIntoxicantRules || rules == null
            || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Kinship rules require complete matching intoxicant rules");
        rules.Validate(this);
        kinship = rules;
    }
    public bool HasPregnancyRules => HasKinshipRules && pregnancy != null;
    public void AttachPregnancyRules(PregnancyCatalog rules)
    {
        if (!HasKinshipRules || rules == null
            || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Pregnancy rules require complete matching kinship rules");
        rules.Validate(this);
        pregnancy = rules;
    }
    public bool HasHobbyCraftRules => HasPregnancyRules && hobbyCraft != null;
    public void AttachHobbyCraftRules(HobbyCraftCatalog rules)
    {
        if (!HasPregnancyRules || rules == null
            || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Hobby craft rules require complete matching pregnancy rules");
        rules.Validate(this);
        hobbyCraft = rules;
    }
    public bool HasSideHustleRules => HasHobbyCraftRules && sideHustle != null;
    public void AttachSideHustleRules(SideHustleCatalog rules)
    {
        if (!HasHobbyCraftRules || rules == null
            || rules.sourceVersion != sourceVersion) throw new System.ArgumentException("Side hustle rules require complete matching hobby craft rules");
        rules.Validate(this);
        sideHustle = rules;
    }
    public bool HasCosmeticRules => HasSideHustleRules && cosmetics != null;
    public void AttachCosmeticRules(CosmeticsCatalog rules)
    {
        // Cosmetic rules are the only late stage whose sourceVersion is not compared with the
        // catalog's.
        if (!HasSideHustleRules || rules == null) throw new System.ArgumentException("Cosmetic rules require complete side hustle rules");
        rules.Validate(); cosmetics = rules;
    }
    /// <summary>
    /// Sound depends on side hustle rules, not on cosmetics, so the two can be attached in either
    /// order.
    /// </summary>
    public bool HasSoundRules => HasSideHustleRules && sound != null;
    public void AttachSoundRules(InstitutionSoundCatalog rules)
    {
        if (!HasSideHustleRules || rules == null || rules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Sound rules require complete matching side hustle rules");
        rules.Validate(this); sound = rules;
    }
    /// <summary>
    /// Root of the whole chain: every other Has predicate ends up requiring shifts and events.
    /// </summary>
    public bool HasCareerRules => shifts != null && events != null;
    /// Gated on top of career.
    public bool HasRoutineRules => HasCareerRules && routines != null;
    /// Gated on top of routines.
    public bool HasWorldRules => HasRoutineRules && worldRules != null;
    /// <summary>
    /// AttachPopulationRules sets populationRules and personas together with the three fields
    /// checked here, so testing the generator covers them.
    /// </summary>
    public bool HasPopulationRules => HasWorldRules && populationGenerator != null && knowledge != null && lifecycle != null;
    public bool HasSocialRules => HasPopulationRules && social != null;
    public bool HasInstitutionRules => HasSocialRules && institution != null;
    public void AttachInstitutionRules(InstitutionCatalog rules)
    {
        rules.Validate();
        if (!HasSocialRules || rules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Institution rules require matching social/population rules");
        institution = rules;
    }
    public void AttachSocialRules(SocialCatalog rules)
    {
        rules.Validate();
        if (!HasPopulationRules || rules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Social rules require matching population rules");
        social = rules;
    }
    public void AttachPopulationRules(PopulationCatalog population, PersonaCatalog personaRules, KnowledgeCatalog knowledgeRules, LifecycleCatalog lifecycleRules)
    {
        population.Validate(); personaRules.Validate(); knowledgeRules.Validate(); lifecycleRules.Validate();
        if (!HasWorldRules || population.sourceVersion != sourceVersion || personaRules.sourceVersion != sourceVersion || knowledgeRules.sourceVersion != sourceVersion || lifecycleRules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Population requires matching world and disclosure rules");
        populationRules = population; personas = personaRules; knowledge = knowledgeRules; lifecycle = lifecycleRules;
        // The generator is built only after all four tables are stored and the gate has passed.
        populationGenerator = new OfflinePopulationRules(this, population, personaRules);
    }
    public void AttachWorldRules(WorldCatalog rules)
    {
        rules.Validate();
        if (!HasRoutineRules || rules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("World rules require matching routine rules");
        worldRules = rules;
    }
    public void AttachRoutineRules(RoutineCatalog routineRules)
    {
        routineRules.Validate();
        if (!HasCareerRules || routineRules.sourceVersion != sourceVersion)
            throw new System.ArgumentException("Routine rules require matching career rules");
        routines = routineRules;
    }
    public void AttachCareerRules(ShiftCatalog shiftRules, EventCatalog eventRules)
    {
        shiftRules.Validate(); eventRules.Validate();
        // Career rules have no prerequisite, so this stage can be attached first. It only checks
        // that both tables carry this catalog's sourceVersion.
        if (shiftRules.sourceVersion != sourceVersion || eventRules.sourceVersion != sourceVersion) throw new System.ArgumentException("Mixed source versions");
        shifts = shiftRules; events = eventRules;
    }
    public void Validate()
    {
        // Fixed shape checks: schema 1, a 64-character digest, exactly 15 zones, 161 rooms and 30
        // assignments. Every later step indexes or counts against these.
        if (schemaVersion != 1 || contentDigest == null || contentDigest.Length != 64 || zones == null || zones.Length != 15 || rooms == null || rooms.Length != 161 || assignments == null || assignments.Length != 30) throw new System.ArgumentException("Unsupported gameplay catalog");
        // An ordinal set of room ids. If it is smaller than rooms.Length, two rooms share an id.
        var ids = new HashSet<string>(rooms.Select(r => r.id), System.StringComparer.Ordinal);
        // Zone and assignment ids use default string equality in Distinct, so the 15 zones and 30
        // assignments must each have distinct ids.
        if (ids.Count != rooms.Length || zones.Select(z => z.id).Distinct().Count() != 15 || assignments.Select(a => a.id).Distinct().Count() != 30) throw new System.ArgumentException("Duplicate catalog identity");
        // Every zone must own at least one room.
        foreach (var zone in zones) if (rooms.Count(r => r.zoneId == zone.id) < 1) throw new System.ArgumentException("Empty zone");
        foreach (var room in rooms)
        {
            // Confining rooms may be dead ends with one link, while every other room needs at
            // least two. For example, an id ending in "-range" needs only one connection.
            int minimum = ConfiningRoom(room.id) ? 1 : 2;
            // A room's links must have no duplicates, no link to itself and no unknown target.
            if (room.connectedLocationIds == null || room.connectedLocationIds.Length < minimum || room.connectedLocationIds.Distinct(System.StringComparer.Ordinal).Count() != room.connectedLocationIds.Length || room.connectedLocationIds.Any(id => id == room.id || !ids.Contains(id))) throw new System.ArgumentException("Unknown room connection");
        }
        // Link symmetry: each neighbour must list this room back. Self-links were rejected above,
        // so the expression always looks for room.id. Room(id) cannot be null because every target
        // was checked against ids.
        foreach (var room in rooms) foreach (var id in room.connectedLocationIds)
            if (!Room(id).connectedLocationIds.Contains(id == room.id ? id : room.id)) throw new System.ArgumentException("One-way room connection");
        // Breadth-first search from the first room over all links. Any room left unreached makes
        // the map disconnected.
        var seen = new HashSet<string>(System.StringComparer.Ordinal) { rooms[0].id };
        var queue = new Queue<string>(new[] { rooms[0].id });
        while (queue.Count > 0) foreach (var id in Room(queue.Dequeue()).connectedLocationIds)
                if (seen.Add(id)) queue.Enqueue(id);
        if (seen.Count != rooms.Length) throw new System.ArgumentException("Stranded room");
        foreach (var room in rooms)
        {
            // Each room must admit at least one role, only "Inmate" or "Officer" may appear, and
            // no role may appear twice.
            if (room.accessibleTo == null || room.accessibleTo.Length == 0 || room.accessibleTo.Any(role => role != "Inmate" && role != "Officer") || room.accessibleTo.Distinct(System.StringComparer.Ordinal).Count() != room.accessibleTo.Length) throw new System.ArgumentException("Unknown room access");
        }
        // Exactly 31 rooms must exclude inmates, and every room must admit officers.
        if (rooms.Count(r => !r.accessibleTo.Contains("Inmate")) != 31
            || rooms.Any(r => !r.accessibleTo.Contains("Officer"))) throw new System.ArgumentException("Unknown staff rooms");
        // For each role, the rooms it may enter must all be reachable from its fixed start and
        // able to reach it back. Both searches only move through rooms the role may enter.
        foreach (var (role, start) in new[] {("Inmate", "north-housing-dayroom"), ("Officer", "movement-central-control")})
        {
            var allowed = new HashSet<string>(rooms.Where(r => r.accessibleTo.Contains(role)).Select(r => r.id), System.StringComparer.Ordinal);
            if (!allowed.Contains(start)) throw new System.ArgumentException("No starting room for " + role);
            var forward = new HashSet<string>(System.StringComparer.Ordinal) { start };
            var q = new Queue<string>(new[] { start });
            // Forward search follows each room's own link list from the start.
            while (q.Count > 0) foreach (var id in Room(q.Dequeue()).connectedLocationIds)
                    if (allowed.Contains(id) && forward.Add(id)) q.Enqueue(id);
            var reverse = new HashSet<string>(System.StringComparer.Ordinal) { start };
            q.Enqueue(start);
            // Reverse search scans all rooms for those that list the current target. It collects
            // every allowed room that can walk back to the start.
            while (q.Count > 0) { var target = q.Dequeue(); foreach (var room in rooms) if (allowed.Contains(room.id) && room.connectedLocationIds.Contains(target) && reverse.Add(room.id)) q.Enqueue(room.id); }
            if (forward.Count != allowed.Count || reverse.Count != allowed.Count) throw new System.ArgumentException("Stranded room for " + role);
        }
        // Every job needs at least one known location, and primaryLocationId must equal the first
        // entry.
        foreach (var job in assignments) if (job.locationIds == null || job.locationIds.Length == 0 || job.locationIds.Any(id => !ids.Contains(id)) || job.primaryLocationId != job.locationIds[0]) throw new System.ArgumentException("Job has no valid physical post");
        if (workConsequences == null || workConsequences.Length != 4) throw new System.ArgumentException("Missing work ladder");
        if (levelThresholds == null || levelThresholds.Length != 50 || levelThresholds[0] != 0 || levelThresholds.Where((n, i) => i > 0 && n <= levelThresholds[i - 1]).Any()) throw new System.ArgumentException("Invalid level curve");
        // Needs 8 stock models with distinct ids and exactly 6 skin tones, hair colours and hair
        // styles. The ?. makes a null array fail the count check instead of throwing.
        if (stockModels == null || stockModels.Length != 8 || stockModels.Select(m => m.id).Distinct().Count() != 8 || skinTones?.Length != 6 || hairColors?.Length != 6 || hairStyles?.Length != 6) throw new System.ArgumentException("Missing stock intake choices");
    }
    /// <summary>
    /// Linear search with ordinal equality; returns null for an unknown id.
    /// </summary>
    public RoomDefinition Room(string id) => rooms.FirstOrDefault(r => r.id == id);
    /// <summary>
    /// Case-insensitive test: the id contains "cell" anywhere, ends with "-range", or is the
    /// segregation intake cage. For example, "North-Range" and "cellblock-b" both count.
    /// </summary>
    static public bool ConfiningRoom(string id) => id.IndexOf("cell", System.StringComparison.OrdinalIgnoreCase) >= 0
        || id.EndsWith("-range", System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, "segregation-intake-cage", System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a slot to a range in blocks of SegregationRangeCells, wrapping around, and negative
    /// slots wrap too. With 3 ranges the period is 36: slot 13 gives ranges[1], and slot -1 gives
    /// (-1 % 36 + 36) % 36 = 35, so ranges[2]. An empty array makes the period zero, and the modulo
    /// then throws.
    /// </summary>
    static public string SegregationRange(string[] ranges, long slot)
    {
        int period = ranges.Length * SegregationRangeCells;
        int offset = (int)(((slot % period) + period) % period);
        return ranges[offset / SegregationRangeCells];
    }
    public AssignmentDefinition Assignment(string id) => assignments.FirstOrDefault(a => a.id == id);
    /// <summary>
    /// Counts the thresholds at or below xp, with negative xp treated as 0. With thresholds 0, 100,
    /// 250, an xp of 150 gives level 2. The result ranges from 1 to 50.
    /// </summary>
    public int LevelForXp(int xp) => System.Math.Max(1, levelThresholds.Count(threshold => System.Math.Max(0, xp) >= threshold));
    /// <summary>
    /// Any role other than exactly "Officer" gets the porter job.
    /// </summary>
    public string DefaultAssignment(string role) => role == "Officer" ? "housing-unit-officer" : "unit-porter";
    public bool AtPost(string assignmentId, string locationId)
    { var a = Assignment(assignmentId); return a != null && System.Array.IndexOf(a.locationIds, locationId) >= 0; }
    /// <summary>
    /// Posts that AssignmentEligible only opens when the firearms cards are current.
    /// </summary>
    static public readonly string[] ArmedPostIds = { "tower-officer", "perimeter-patrol-officer" };
    public bool AssignmentEligible(string id, int level, int actions, int focus, bool firearmsCardsCurrent = false)
    { var a = Assignment(id); return a != null && level >= a.minimumLevel && actions >= a.minimumActions && focus >= a.qualificationScore && (firearmsCardsCurrent || System.Array.IndexOf(ArmedPostIds, id) < 0); }
    public string DefaultLocation(string world, int slot, string role)
    {
        // Officers choose from rooms at indices 70–79 and 114–118 (15 rooms), everyone else from
        // the first 40 rooms. The result depends on the order of the rooms array.
        var options = role == "Officer" ? rooms.Skip(70).Take(10).Concat(rooms.Skip(114).Take(5)).ToArray() : rooms.Take(40).ToArray();
        // The hash makes the starting point stable per world and role, so slots in one world
        // spread out from a world-specific offset.
        var offset = PopulationRules.StableHash(world + "|" + role + "|home-offset") % options.Length;
        // A slot below 1 counts as 1, and the long cast keeps the uint offset plus the slot from
        // overflowing. Example: 40 options, offset 7, slot 5 gives (7 + 4) % 40 = 11.
        return options[((long)offset + System.Math.Max(1, slot) - 1) % options.Length].id;
    }
}
